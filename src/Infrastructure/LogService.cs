/*
 * Writes timestamped log lines to a file named from the local date, so entries after midnight go
 * into the next day's file. Info, Warn and Error all funnel into Write, which formats the line,
 * then creates the folder and appends under one lock, dropping any I/O failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ElsaNex.Models;

namespace ElsaNex.Infrastructure
{
    /// <summary>
    /// Appends one line per entry, with time and level, to a daily file in the log folder.
    /// Logging never throws into its caller.
    /// </summary>
    public static class LogService
    {
        private static readonly object Sync = new object();

        public static string CurrentFile
        {
            get { return Path.Combine(AppPaths.LogDirectory, "elsanex-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"); }
        }

        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void Warn(string message)
        {
            Write(LogLevel.Warn, message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception is appended through its ToString, which carries type, message and
            // stack trace; a null exception logs the message alone.
            Write(LogLevel.Error, ex == null ? message : message + "：" + ex);
        }

        private static void Write(LogLevel level, string message)
        {
            // The line is built before the lock is taken, with local time, matching the date in
            // the file name.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(AppPaths.LogDirectory);
                    File.AppendAllText(CurrentFile, line, Encoding.UTF8);
                }
                catch
                {
                }
            }
        }
    }
}
