/*
 * Gets the salt-and-hash record of the toolbox password. FetchAsync reads it from the backend and
 * overwrites the cache file on each success; LoadCache reads that file back when the backend
 * cannot be reached; Verify checks a typed password against either record through CryptoService.
 * The cache path defaults to a file in the data folder and can be given in the constructor
 * instead.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElsaNex.Infrastructure;
using Newtonsoft.Json;

namespace ElsaNex.Services
{
    /// <summary>
    /// The toolbox password as the backend keeps it: a salt and a hash, never the password.
    /// </summary>
    public sealed class ToolboxPasswordRecord
    {
        public string Salt { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// Both fields must be non-empty; Verify rejects a record that fails this before any
        /// hashing.
        /// </summary>
        public bool IsUsable
        {
            get { return !string.IsNullOrEmpty(Salt) && !string.IsNullOrEmpty(Hash); }
        }
    }

    /// <summary>
    /// Fetches the toolbox password record from the backend and keeps the last one fetched in a
    /// cache file, for starts when the backend can't be reached.
    /// </summary>
    public sealed class ToolboxPasswordService
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly string _cachePath;

        public ToolboxPasswordService(AppSettings settings, HttpClient httpClient, string cachePath = null)
        {
            _settings = settings;
            _httpClient = httpClient;
            _cachePath = cachePath ?? Path.Combine(AppPaths.DataDirectory, "toolbox-password.json");
        }

        public ToolboxPasswordRecord LoadCache()
        {
            if (!File.Exists(_cachePath))
            {
                return null;
            }
            // Returns null when no cache file exists yet; a malformed file throws from the
            // deserializer to the caller.
            return JsonConvert.DeserializeObject<ToolboxPasswordRecord>(File.ReadAllText(_cachePath, Encoding.UTF8));
        }

        public async Task<ToolboxPasswordRecord> FetchAsync(CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await _httpClient.GetAsync(_settings.BackendUri("api/toolbox/password"), cancellationToken).ConfigureAwait(false))
            {
                // A non-success status throws before the cache is touched, so the last good record
                // stays on disk.
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                ToolboxPasswordRecord record = JsonConvert.DeserializeObject<ToolboxPasswordRecord>(json);
                // Creates the data folder on first use, since the portable layout may not contain
                // it yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath));
                File.WriteAllText(_cachePath, JsonConvert.SerializeObject(record), Encoding.UTF8);
                return record;
            }
        }

        public static bool Verify(string password, ToolboxPasswordRecord record)
        {
            return record != null && record.IsUsable && CryptoService.VerifyPassword(password, record.Salt, record.Hash);
        }
    }
}
