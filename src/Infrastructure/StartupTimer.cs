/*
 * Measures startup: Start restarts the stopwatch and logs that, and each Mark logs its label with
 * the milliseconds elapsed since that restart.
 */
using System.Diagnostics;
using System.Globalization;

namespace ElsaNex.Infrastructure
{
    public static class StartupTimer
    {
        private static readonly Stopwatch Watch = Stopwatch.StartNew();

        public static void Start()
        {
            Watch.Restart();
            LogService.Info("程序启动，开始计时");
        }

        public static void Mark(string label)
        {
            LogService.Info(string.Format(CultureInfo.InvariantCulture, "启动计时 {0}：{1} ms", label, Watch.ElapsedMilliseconds));
        }
    }
}
