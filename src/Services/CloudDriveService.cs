/*
 * Client for the backend's cloud drive. LoginAsync posts the password and keeps the returned token
 * in memory; ListAsync and GetDownloadInfoAsync go through SendAsync, which adds that token as a
 * Bearer header whenever one is held. SendAsync parses each reply as JSON and turns a non-success
 * status into an InvalidOperationException carrying the reply's message or the status code and
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElsaNex.Services
{
    /// <summary>
    /// One entry of the drive listing, filled by Json.NET from the reply's "files" array, matching
    /// JSON keys to property names.
    /// </summary>
    public sealed class CloudFile
    {
        public long FileId { get; set; }

        public string Filename { get; set; }

        public bool IsFolder { get; set; }

        public long Size { get; set; }

        public DateTime UpdateAt { get; set; }
    }

    /// <summary>
    /// Reply of the download endpoint; DownloadUrl may come back relative and is made absolute
    /// against the backend address.
    /// </summary>
    public sealed class CloudDownloadInfo
    {
        public string DownloadUrl { get; set; }

        public string FileName { get; set; }
    }

    /// <summary>
    /// The backend's cloud drive service. LoginAsync trades the toolbox password for a session
    /// token that the other calls carry. A refused call throws with the service's own message.
    /// </summary>
    public sealed class CloudDriveService
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private string _token;

        public CloudDriveService(AppSettings settings, HttpClient httpClient)
        {
            _settings = settings;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Null after a successful login; otherwise the reason it failed. Only LoginAsync sets it.
        /// </summary>
        public string LastLoginError { get; private set; }

        public bool HasSession
        {
            get { return !string.IsNullOrEmpty(_token); }
        }

        public void ClearSession()
        {
            _token = null;
        }

        public async Task<bool> LoginAsync(string password, CancellationToken cancellationToken)
        {
            // The old token is dropped first, so the login request goes out without a Bearer
            // header and a failed login leaves no session.
            _token = null;
            try
            {
                JObject reply = await SendAsync(HttpMethod.Post, "api/cloud/login", new JObject { { "password", password } }, cancellationToken).ConfigureAwait(false);
                // A reply without "token" casts to null, which leaves HasSession false and records
                // the no-session message.
                _token = (string)reply["token"];
                LastLoginError = HasSession ? null : "云盘服务未返回会话";
            }
            catch (Exception ex)
            {
                // Failures are kept here rather than thrown; the caller learns the outcome only
                // from the returned bool.
                LastLoginError = ex.Message;
            }
            return HasSession;
        }

        public async Task<List<CloudFile>> ListAsync(long folderId, CancellationToken cancellationToken)
        {
            JObject reply = await SendAsync(HttpMethod.Get, "api/cloud/list?folderId=" + folderId.ToString(CultureInfo.InvariantCulture), null, cancellationToken).ConfigureAwait(false);
            return reply["files"].ToObject<List<CloudFile>>();
        }

        public async Task<CloudDownloadInfo> GetDownloadInfoAsync(long fileId, CancellationToken cancellationToken)
        {
            JObject reply = await SendAsync(HttpMethod.Get, "api/cloud/download?fileId=" + fileId.ToString(CultureInfo.InvariantCulture), null, cancellationToken).ConfigureAwait(false);
            CloudDownloadInfo info = reply.ToObject<CloudDownloadInfo>();
            // BackendUri leaves an absolute address as it is and resolves a path such as "files/7"
            // under ServerUrl.
            info.DownloadUrl = _settings.BackendUri(info.DownloadUrl).AbsoluteUri;
            return info;
        }

        private async Task<JObject> SendAsync(HttpMethod method, string path, JObject body, CancellationToken cancellationToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, _settings.BackendUri(path)))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                if (HasSession)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                }
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject reply;
                    try
                    {
                        // A body that is not JSON, such as an HTML error page, becomes an empty
                        // object, so the status check below can still build a message.
                        reply = JObject.Parse(text);
                    }
                    catch (JsonReaderException)
                    {
                        reply = new JObject();
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        // The service's own "message" field wins; otherwise the text names the
                        // status, e.g. 404 with its reason phrase.
                        throw new InvalidOperationException((string)reply["message"] ?? string.Format(CultureInfo.InvariantCulture, "云盘服务返回错误 {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                    }
                    return reply;
                }
            }
        }
    }
}
