using System;
using System.Diagnostics;
using System.IO;

namespace ElsaNex.Infrastructure
{
    /// <summary>
    /// Opens files and folders the way the desktop does: through Explorer's shell on Windows,
    /// through xdg-open elsewhere.
    /// </summary>
    public static class ShellService
    {
        public static bool OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                LogService.Warn("无法创建目录：" + path + "，" + ex.Message);
            }
            return Open(path);
        }

        public static bool OpenFile(string path)
        {
            return Open(path);
        }

        /// <summary>
        /// Shows a file selected in its folder where Explorer can; elsewhere opens the folder.
        /// </summary>
        public static bool RevealFile(string path)
        {
            if (!IsWindows) return Open(Path.GetDirectoryName(path));
            return Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\""), path);
        }

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        private static bool Open(string target)
        {
            return Start(IsWindows ? new ProcessStartInfo(target) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }, target);
        }

        private static bool Start(ProcessStartInfo info, string target)
        {
            try
            {
                using (Process.Start(info))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warn("无法打开：" + target + "，" + ex.Message);
                return false;
            }
        }
    }
}
