// Stand-in for the toolbox's backend server, which can't be had here. Not the real service: a
// small HTTP server on loopback that serves, from folders on this machine, what the toolbox asks
// of its backend: the toolbox password record, the tool list and its files, and a cloud drive
// (session, folder listings, download addresses, files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ElsaNex.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElsaNex.Stub
{
    public sealed class BackendStub : IDisposable
    {
        /// <summary>
        /// In the tools folder: one line a tool, "file|name|version|category|yes-or-no", the file's
        /// path relative to that folder and the last field its first-deploy mark.
        /// </summary>
        public const string ToolListFile = "tools.txt";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _password;
        private readonly string _toolsDirectory;
        private readonly string _cloudDirectory;
        private readonly string _salt;
        private readonly string _hash;
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly Dictionary<long, string> _cloudPaths = new Dictionary<long, string>();
        private readonly Dictionary<string, long> _cloudIds = new Dictionary<string, long>(StringComparer.Ordinal);

        public BackendStub(int port, string password, string toolsDirectory, string cloudDirectory)
        {
            _password = password;
            _toolsDirectory = toolsDirectory;
            _cloudDirectory = cloudDirectory;
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            _salt = Convert.ToBase64String(salt);
            _hash = CryptoService.HashPassword(password, _salt);
            _cloudPaths[0] = Path.GetFullPath(cloudDirectory);
            _listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            Task.Run(() => Handle(context));
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                if (path == "/api/toolbox/password") Reply(response, 200, new JObject { { "salt", _salt }, { "hash", _hash } });
                else if (path == "/api/tools") Reply(response, 200, ListTools());
                else if (path.StartsWith("/files/", StringComparison.Ordinal)) SendTool(response, path.Substring(7));
                else if (path == "/api/cloud/login") Login(request, response);
                else if (path == "/api/cloud/list") ListCloud(request, response);
                else if (path == "/api/cloud/download") CloudDownload(request, response);
                else if (path.StartsWith("/cloudfiles/", StringComparison.Ordinal)) CloudFile(request, response, path.Substring(12));
                else Reply(response, 404, Message("没有这个接口"));
            }
            catch (Exception ex)
            {
                try { Reply(response, 500, Message(ex.Message)); } catch (Exception) { }
            }
        }

        private List<string[]> ReadToolList()
        {
            return File.ReadAllLines(Path.Combine(_toolsDirectory, ToolListFile), Encoding.UTF8)
                .Where(line => !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                .Select(line => line.Split('|').Select(part => part.Trim()).ToArray())
                .Where(parts => parts.Length >= 5)
                .ToList();
        }

        /// <summary>A tool's address is "files/{its line}/{its file name}".</summary>
        private JArray ListTools()
        {
            JArray tools = new JArray();
            List<string[]> lines = ReadToolList();
            for (int i = 0; i < lines.Count; i++)
            {
                string[] parts = lines[i];
                string file = Path.Combine(_toolsDirectory, parts[0]);
                string sha256;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                }
                tools.Add(new JObject
                {
                    { "name", parts[1] },
                    { "version", parts[2] },
                    { "category", parts[3] },
                    { "size", new FileInfo(file).Length },
                    { "sha256", sha256 },
                    { "url", "files/" + i.ToString(CultureInfo.InvariantCulture) + "/" + Uri.EscapeDataString(Path.GetFileName(file)) },
                    { "firstDeploy", string.Equals(parts[4], "yes", StringComparison.OrdinalIgnoreCase) }
                });
            }
            return tools;
        }

        private void SendTool(HttpListenerResponse response, string address)
        {
            int index;
            List<string[]> lines = ReadToolList();
            if (int.TryParse(address.Split('/')[0], NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < lines.Count) SendFile(response, Path.Combine(_toolsDirectory, lines[index][0]));
            else Reply(response, 404, Message("没有这个工具"));
        }

        private void Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if ((string)JObject.Parse(body)["password"] != _password)
            {
                Reply(response, 401, Message("云盘口令不正确"));
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (_sessions) _sessions.Add(token);
            Reply(response, 200, new JObject { { "token", token } });
        }

        private void ListCloud(HttpListenerRequest request, HttpListenerResponse response)
        {
            string folder;
            if (!Authorized(request, response) || !TryFindCloudPath(request.QueryString["folderId"], response, out folder)) return;
            JArray files = new JArray();
            foreach (string entry in Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal))
            {
                bool isFolder = Directory.Exists(entry);
                files.Add(new JObject
                {
                    { "fileId", IdOf(entry) },
                    { "filename", Path.GetFileName(entry) },
                    { "isFolder", isFolder },
                    { "size", isFolder ? 0 : new FileInfo(entry).Length },
                    { "updateAt", File.GetLastWriteTimeUtc(entry) }
                });
            }
            Reply(response, 200, new JObject { { "files", files } });
        }

        private void CloudDownload(HttpListenerRequest request, HttpListenerResponse response)
        {
            string file;
            if (!Authorized(request, response) || !TryFindCloudPath(request.QueryString["fileId"], response, out file)) return;
            string token = request.Headers["Authorization"].Substring(7);
            Reply(response, 200, new JObject
            {
                { "downloadUrl", "cloudfiles/" + request.QueryString["fileId"] + "?token=" + token },
                { "fileName", Path.GetFileName(file) }
            });
        }

        private void CloudFile(HttpListenerRequest request, HttpListenerResponse response, string id)
        {
            string file;
            bool known;
            lock (_sessions) known = _sessions.Contains(request.QueryString["token"] ?? string.Empty);
            if (!known) Reply(response, 401, Message("云盘登录已失效，请重新登录"));
            else if (TryFindCloudPath(id, response, out file)) SendFile(response, file);
        }

        private bool Authorized(HttpListenerRequest request, HttpListenerResponse response)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            bool known;
            lock (_sessions) known = header.StartsWith("Bearer ", StringComparison.Ordinal) && _sessions.Contains(header.Substring(7));
            if (!known) Reply(response, 401, Message("云盘登录已失效，请重新登录"));
            return known;
        }

        private bool TryFindCloudPath(string id, HttpListenerResponse response, out string path)
        {
            long value;
            path = null;
            lock (_cloudPaths)
            {
                if (long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) _cloudPaths.TryGetValue(value, out path);
            }
            if (path == null) Reply(response, 404, Message("云盘中没有这个文件或目录"));
            return path != null;
        }

        /// <summary>Ids are handed out as entries are first listed and stay while the stub runs.</summary>
        private long IdOf(string path)
        {
            lock (_cloudPaths)
            {
                long id;
                if (!_cloudIds.TryGetValue(path, out id))
                {
                    id = _cloudPaths.Count;
                    _cloudIds[path] = id;
                    _cloudPaths[id] = path;
                }
                return id;
            }
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
            {
                Reply(response, 404, Message("文件不存在"));
                return;
            }
            using (FileStream stream = File.OpenRead(file))
            {
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
            response.Close();
        }

        private static JObject Message(string text)
        {
            return new JObject { { "message", text } };
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
