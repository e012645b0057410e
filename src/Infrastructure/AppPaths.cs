using System;
using System.IO;
using System.Reflection;

namespace ElsaNex.Infrastructure
{
    /// <summary>
    /// The toolbox is portable: settings, logs and its data files sit beside the executable.
    /// </summary>
    public static class AppPaths
    {
        public static string ExecutablePath
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(AppPaths).Assembly).Location; }
        }

        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string SettingsFile
        {
            get { return Path.Combine(BaseDirectory, "appsettings.json"); }
        }

        public static string DataDirectory
        {
            get { return Path.Combine(BaseDirectory, "data"); }
        }

        public static string LogDirectory
        {
            get { return Path.Combine(BaseDirectory, "logs"); }
        }

        /// <summary>
        /// Used when the settings name no download directory, and by the cloud tab when D:\ is not
        /// writable.
        /// </summary>
        public static string DefaultDownloadDirectory
        {
            get { return Path.Combine(Path.GetTempPath(), "ElsaNex Downloads"); }
        }
    }
}
