using System;

namespace ElsaNex.Services
{
    /// <summary>
    /// The values of appsettings.json. A value missing from the file keeps the default set here.
    /// </summary>
    public sealed class AppSettings
    {
        public AppSettings()
        {
            ServerUrl = "http://127.0.0.1:8650/";
            IdleTimeoutMinutes = 10;
            LoginAttemptLimit = 5;
            DownloadDirectory = string.Empty;
            PasswordSalt = string.Empty;
            PasswordHash = string.Empty;
        }

        /// <summary>The toolbox's backend: tool list, toolbox password and cloud drive.</summary>
        public string ServerUrl { get; set; }

        public double IdleTimeoutMinutes { get; set; }

        public int LoginAttemptLimit { get; set; }

        /// <summary>Where tools are downloaded; empty means AppPaths.DefaultDownloadDirectory.</summary>
        public string DownloadDirectory { get; set; }

        /// <summary>The offline fallback for the login, used when no backend record is held.</summary>
        public string PasswordSalt { get; set; }

        public string PasswordHash { get; set; }

        /// <summary>
        /// Resolves a path, or an absolute address, against the backend's address.
        /// </summary>
        public Uri BackendUri(string relative)
        {
            string root = ServerUrl ?? string.Empty;
            return new Uri(new Uri(root.EndsWith("/", StringComparison.Ordinal) ? root : root + "/"), relative);
        }
    }
}
