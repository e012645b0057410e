using System;
using System.Threading;
using System.Windows.Forms;

namespace ElsaNex.Infrastructure
{
    /// <summary>
    /// One clock of user activity for the whole program. The start registers it as a message
    /// filter, so keyboard and mouse input in any window counts; running work marks itself.
    /// </summary>
    public sealed class AppActivityMonitor : IMessageFilter
    {
        private const int WM_KEYFIRST = 0x0100;
        private const int WM_KEYLAST = 0x0109;
        private const int WM_MOUSEFIRST = 0x0200;
        private const int WM_MOUSELAST = 0x020E;
        private static readonly AppActivityMonitor SharedMonitor = new AppActivityMonitor();
        private long _lastActiveTicks = DateTime.UtcNow.Ticks;

        public AppActivityMonitor()
        {
            IdleTimeout = TimeSpan.FromMinutes(10);
        }

        public static AppActivityMonitor Shared
        {
            get { return SharedMonitor; }
        }

        public TimeSpan IdleTimeout { get; set; }

        public bool IsExpired
        {
            get { return DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastActiveTicks) >= IdleTimeout.Ticks; }
        }

        public void MarkActive()
        {
            Interlocked.Exchange(ref _lastActiveTicks, DateTime.UtcNow.Ticks);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg >= WM_KEYFIRST && m.Msg <= WM_KEYLAST) || (m.Msg >= WM_MOUSEFIRST && m.Msg <= WM_MOUSELAST))
            {
                MarkActive();
            }
            return false;
        }
    }
}
