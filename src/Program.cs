/*
 * Entry point that keeps one running toolbox per user through a named pipe. A second start
 * connects, writes one byte and exits; the first start runs a background listener that brings the
 * current window forward on each such byte. Startup then reads settings, arms the idle monitor,
 * shows the login dialog and, only on OK, runs the main form, with one HttpClient shared by every
 * service and disposed at exit.
 */
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Services;
using ElsaNex.Views;

namespace ElsaNex
{
    internal static class Program
    {
        /// <summary>
        /// A second start connects to this pipe, which tells the running toolbox to come forward.
        /// </summary>
        private static readonly string PipeName = "ElsaNex.Toolbox." + Environment.UserName;
        /// <summary>
        /// Written by the UI thread and read by the listener thread; volatile so the listener sees
        /// the latest form without a lock.
        /// </summary>
        private static volatile Form _activeForm;

        [STAThread]
        private static void Main()
        {
            StartupTimer.Start();
            if (HandOverToRunningInstance())
            {
                LogService.Info("工具箱已在运行，已唤起现有窗口");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SettingsService settingsService = new SettingsService(AppPaths.SettingsFile);
            AppSettings settings = settingsService.Current;
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromMinutes(settings.IdleTimeoutMinutes);
            // Restarts the idle clock from now, so the time spent before this point does not count
            // toward the timeout.
            AppActivityMonitor.Shared.MarkActive();
            Application.AddMessageFilter(AppActivityMonitor.Shared);
            new Thread(ListenForHandOver) { IsBackground = true }.Start();
            StartupTimer.Mark("设置已读取");

            using (HttpClient httpClient = new HttpClient())
            {
                ToolboxPasswordService passwordService = new ToolboxPasswordService(settings, httpClient);
                CloudDriveService cloudDriveService = new CloudDriveService(settings, httpClient);
                using (LoginForm login = new LoginForm(settings, passwordService, cloudDriveService))
                {
                    _activeForm = login;
                    if (login.ShowDialog() != DialogResult.OK)
                    {
                        LogService.Info("未登录，程序退出");
                        return;
                    }
                }
                using (MainForm main = new MainForm(settingsService, httpClient, cloudDriveService))
                {
                    _activeForm = main;
                    Application.Run(main);
                }
            }
            LogService.Info("程序退出");
        }

        private static bool HandOverToRunningInstance()
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 300 ms for a listener; a timeout or absent pipe throws, and
                    // the catch treats this start as the first.
                    client.Connect(300);
                    client.WriteByte(1);
                    return true;
                }
            }
            catch (Exception)
            {
                // No toolbox answers on the pipe: this start is the first.
                return false;
            }
        }

        private static void ListenForHandOver()
        {
            while (true)
            {
                try
                {
                    // One server instance at a time: each pass creates a fresh pipe, serves a
                    // single client and disposes it before the next.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                    {
                        server.WaitForConnection();
                        server.ReadByte();
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // Any pipe failure other than a thread abort is logged and ends this listener
                    // thread; the loop does not retry.
                    LogService.Warn("无法监听再次启动：" + ex.Message);
                    return;
                }
                LogService.Info("再次启动，唤起当前窗口");
                // The main form brings itself forward through its own method; the login form is
                // activated through BeginInvoke because this code runs off the UI thread, and an
                // InvalidOperationException there, such as from a form without a handle, is
                // ignored.
                MainForm main = _activeForm as MainForm;
                if (main != null)
                {
                    main.ActivateFromExternal();
                }
                else if (_activeForm != null)
                {
                    Form login = _activeForm;
                    try { login.BeginInvoke(new Action(login.Activate)); } catch (InvalidOperationException) { }
                }
            }
        }
    }
}
