/*
 * Checks the login window and idle handling against a BackendStub. Each test builds a LoginForm
 * whose ToolboxPasswordService keeps its password cache file in the backend's temporary folder,
 * and runs it on the shared UI thread through Ui.Run. A test types into the password box and
 * clicks the enter button, then pumps messages until the form closes with OK or the box is enabled
 * again. The tests cover which source decides the password as the backend and then the cache
 * disappear, the attempt countdown and lockout, cancel, and the idle close of both windows. A last
 * test checks that a second start of the real program hands over to the first, read back from the
 * log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Services;
using ElsaNex.Views;
using Xunit;

namespace ElsaNex.Tests
{
    public sealed class LoginTests : IDisposable
    {
        private readonly Backend _backend = new Backend();
        private readonly HttpClient _http = new HttpClient();
        private readonly string _cachePath;

        public LoginTests()
        {
            // The cache file lives under the backend's root, so Dispose removes it along with
            // everything else.
            _cachePath = Path.Combine(_backend.Root, "toolbox-password.json");
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromMinutes(10);
            AppActivityMonitor.Shared.MarkActive();
        }

        public void Dispose()
        {
            _http.Dispose();
            _backend.Dispose();
            // Idle tests shorten the shared timeout; putting it back keeps later tests' windows
            // open.
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromMinutes(10);
        }

        private LoginForm NewLogin(AppSettings settings, CloudDriveService cloud = null)
        {
            LoginForm form = new LoginForm(settings, new ToolboxPasswordService(settings, _http, _cachePath), cloud);
            form.Show();
            return form;
        }

        /// <summary>Types the password, clicks the login button and waits for the outcome.</summary>
        private static bool Submit(LoginForm form, string password)
        {
            // The form is taken to have a single text box, the password box.
            Ui.Find<TextBox>(form).Text = password;
            Ui.Find<Button>(form, "进入工具箱").PerformClick();
            // A refusal is told at once; a match may wait on the cloud drive login, with the box disabled.
            Ui.Pump(() => form.DialogResult == DialogResult.OK || Ui.Find<TextBox>(form).Enabled, 5000);
            return form.DialogResult == DialogResult.OK;
        }

        private static AppSettings WithOfflinePassword(AppSettings settings, string password)
        {
            // A fixed salt, so the hash stored in settings matches the given password under
            // CryptoService.HashPassword.
            settings.PasswordSalt = "c2JsnDOngXMyZKg1d5YikY==";
            settings.PasswordHash = CryptoService.HashPassword(password, settings.PasswordSalt);
            return settings;
        }

        [Fact]
        public void Start_ShowsTheLoginWindowWithItsTitle()
        {
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(_backend.Settings()))
                {
                    // The cache file appearing is taken as the sign that the form has already had
                    // the backend's record.
                    Assert.True(Ui.Pump(() => form.Visible && File.Exists(_cachePath)));
                    Assert.Equal("飞讯网络工具箱 - 登录", form.Text);
                }
            });
        }

        /// <summary>A match also connects the cloud drive with that password.</summary>
        [Fact]
        public void Login_ChecksTheBackendRecordElseTheCacheElseTheSettingsHash()
        {
            AppSettings settings = WithOfflinePassword(_backend.Settings(), "offline-pw");
            CloudDriveService cloud = new CloudDriveService(settings, _http);
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(settings, cloud))
                {
                    Assert.True(Ui.Pump(() => File.Exists(_cachePath)));
                    Ui.PumpFor(300);
                    // With the backend up, its record decides: the settings-hash password is
                    // refused and the backend password is accepted.
                    Assert.False(Submit(form, "offline-pw"));
                    Assert.True(Submit(form, Backend.Password));
                }
            });
            // The accepted password was also used to log the cloud drive in.
            Assert.True(cloud.HasSession);
            // With the backend stopped, the cached record still decides, so the two outcomes stay
            // the same.
            _backend.Stop();
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(settings))
                {
                    Assert.False(Submit(form, "offline-pw"));
                    Assert.True(Submit(form, Backend.Password));
                }
            });
            // With neither backend nor cache, only the settings hash is left, so the outcomes
            // flip.
            File.Delete(_cachePath);
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(settings))
                {
                    // There is no cache file to wait for here, so the test simply pumps for half a
                    // second before submitting.
                    Ui.PumpFor(500);
                    Assert.False(Submit(form, Backend.Password));
                    Assert.True(Submit(form, "offline-pw"));
                }
            });
        }

        [Fact]
        public void WrongPassword_CountsDown_EmptyIsNotCounted()
        {
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(_backend.Settings()))
                {
                    Assert.True(Ui.Pump(() => File.Exists(_cachePath)));
                    // A wrong password takes one try away, leaving 4; an empty one shows its own
                    // prompt and leaves the count unchanged.
                    Assert.False(Submit(form, "wrong"));
                    Assert.Contains("密码不正确", Ui.Labels(form));
                    Assert.Contains("还可尝试 4 次", Ui.Labels(form));
                    Assert.False(Submit(form, string.Empty));
                    Assert.Contains("请输入登录密码", Ui.Labels(form));
                    Assert.Contains("还可尝试 4 次", Ui.Labels(form));
                }
            });
        }

        /// <summary>
        /// A limit of zero falls back to 5; the fifth failure locks for 30 s, then a full round
        /// returns. A submit while locked (Enter under Mono focuses the button) puts the focus back
        /// in the password box.
        /// </summary>
        [Fact]
        public void Lockout_AfterTheLimit_RefusesEvenTheRightPasswordUntilItEnds()
        {
            AppSettings settings = _backend.Settings();
            settings.LoginAttemptLimit = 0;
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(settings))
                {
                    Assert.True(Ui.Pump(() => File.Exists(_cachePath)));
                    // Four failures leave one try; the fifth shows zero tries left and the
                    // 30-second lock message.
                    for (int i = 0; i < 4; i++) Assert.False(Submit(form, "wrong"));
                    Assert.Contains("还可尝试 1 次", Ui.Labels(form));
                    Assert.False(Submit(form, "wrong"));
                    Assert.Contains("还可尝试 0 次", Ui.Labels(form));
                    Assert.Contains("尝试次数过多，请 30 秒后重试", Ui.Labels(form));
                    // The button takes focus before the submit; while the lock lasts even the
                    // right password is refused, and focus must return to the password box.
                    Ui.Find<Button>(form, "进入工具箱").Focus();
                    Assert.False(Submit(form, Backend.Password));
                    Assert.Contains("秒后重试", Ui.Labels(form));
                    Assert.True(Ui.Find<TextBox>(form).Focused);
                    // Waits up to 35 s for the 30-second lock to end; after that the right
                    // password is accepted.
                    Assert.True(Ui.Pump(() => !Ui.Labels(form).Contains("秒后重试"), 35000));
                    Assert.True(Submit(form, Backend.Password));
                }
            });
        }

        [Fact]
        public void Cancel_ClosesTheLoginWithCancel()
        {
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(_backend.Settings()))
                {
                    Ui.Find<Button>(form, "取消").PerformClick();
                    Assert.True(Ui.Pump(() => !form.Visible));
                    Assert.Equal(DialogResult.Cancel, form.DialogResult);
                }
            });
        }

        [Fact]
        public void Idle_ClosesTheLoginWindow_InputCountsAsActivity()
        {
            // Two seconds without input close the window.
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromSeconds(2);
            AppActivityMonitor.Shared.MarkActive();
            Ui.Run(() =>
            {
                using (LoginForm form = NewLogin(_backend.Settings()))
                {
                    Ui.PumpFor(1500);
                    // 0x0100 is WM_KEYDOWN; passing it through the monitor's message filter counts
                    // as user input.
                    Message key = Message.Create(form.Handle, 0x0100, IntPtr.Zero, IntPtr.Zero);
                    AppActivityMonitor.Shared.PreFilterMessage(ref key);
                    // At about 2.7 s the window is still open because the key at 1.5 s restarted
                    // the 2 s clock; it must then close with Cancel within 5 s.
                    Ui.PumpFor(1200);
                    Assert.True(form.Visible);
                    Assert.True(Ui.Pump(() => !form.Visible, 5000));
                    Assert.Equal(DialogResult.Cancel, form.DialogResult);
                }
            });
        }

        [Fact]
        public void Idle_ClosesTheMainWindow()
        {
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromSeconds(2);
            AppActivityMonitor.Shared.MarkActive();
            Ui.Run(() =>
            {
                using (MainForm form = new MainForm(_backend.SettingsService(), _http, new CloudDriveService(_backend.Settings(), _http)))
                {
                    form.Show();
                    // The form may either dispose itself or just hide on idle; the test accepts
                    // either.
                    Assert.True(Ui.Pump(() => form.IsDisposed || !form.Visible, 8000));
                }
            });
        }

        /// <summary>Runs the built program twice: the second start hands over and ends.</summary>
        [Fact]
        public void SecondStart_HandsOverToTheRunningToolboxAndEnds()
        {
            // The built ElsaNex.exe sits next to the test assembly and is started under mono.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElsaNex.exe");
            // Only log text written after this offset counts, so lines from earlier runs cannot
            // match.
            long before = File.Exists(LogService.CurrentFile) ? new FileInfo(LogService.CurrentFile).Length : 0;
            using (Process first = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                try
                {
                    Assert.True(WaitForLog(before, "登录窗口已显示"));
                    using (Process second = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
                    {
                        // The second process must end by itself within 15 s.
                        Assert.True(second.WaitForExit(15000));
                    }
                    Assert.True(WaitForLog(before, "再次启动，唤起当前窗口"));
                    Assert.Contains("工具箱已在运行", ReadLogSince(before));
                    // The first instance must still be running after the hand-over; finally kills
                    // it whatever the outcome.
                    Assert.False(first.HasExited);
                }
                finally
                {
                    first.Kill();
                }
            }
        }

        private static bool WaitForLog(long from, string text)
        {
            // Polls the log every 100 ms for up to 20 s.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 20000)
            {
                if (ReadLogSince(from).Contains(text)) return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        private static string ReadLogSince(long from)
        {
            if (!File.Exists(LogService.CurrentFile)) return string.Empty;
            // FileShare.ReadWrite lets this read the log while the running program still has it
            // open for writing.
            using (FileStream stream = new FileStream(LogService.CurrentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The offset is clamped to the length, so a log shorter than the offset reads as
                // empty.
                stream.Position = Math.Min(from, stream.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}
