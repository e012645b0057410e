/*
 * Shows a modal password dialog. It closes with OK after a match, or with Cancel on cancel or idle
 * expiry. When first shown, it loads a cached password record and fetches a remote one on a worker
 * thread, then hands both back to the UI thread; a usable remote record wins over a usable cached
 * one. If neither source gives a usable record, the typed password is checked against the salted
 * hash in the settings. Failures count toward a limit that triggers a 30-second lockout, which a
 * one-second timer counts down. A second timer closes the dialog when the shared activity monitor
 * reports expiry.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;

namespace ElsaNex.Views
{
    /// <summary>
    /// Callers read DialogResult after the dialog closes. OK is set only after a password match,
    /// and only after the optional cloud login has finished, whether or not that login succeeded.
    /// </summary>
    public sealed class LoginForm : Form
    {
        private readonly AppSettings _settings;
        private readonly ToolboxPasswordService _passwordService;
        private readonly CloudDriveService _cloudDriveService;
        private readonly Timer _lockTimer;
        private readonly Timer _idleTimer;
        private TextBox _passwordBox;
        private Label _errorLabel;
        private Label _versionLabel;
        private Label _attemptsLabel;
        private Button _loginButton;
        /// <summary>
        /// Set by ApplyPasswordSync or loaded from cache inside AttemptLoginAsync. While it is
        /// null, the password is checked against the settings hash.
        /// </summary>
        private ToolboxPasswordRecord _serverPassword;
        /// <summary>
        /// Reset to zero after a successful login and again when a lockout ends.
        /// </summary>
        private int _failedAttempts;
        /// <summary>
        /// _locked and _lockUntil are set together by StartLockout and cleared by UpdateLockText
        /// once the countdown reaches zero.
        /// </summary>
        private bool _locked;
        private DateTime _lockUntil;
        /// <summary>
        /// Keeps StartPasswordSync to a single run even if it is called again.
        /// </summary>
        private bool _syncStarted;

        /// <summary>
        /// Either service may be null. Without a password service there is no sync and no cache
        /// lookup, so only the settings hash is checked. Without a cloud service the cloud login
        /// step is skipped.
        /// </summary>
        public LoginForm(AppSettings settings, ToolboxPasswordService passwordService, CloudDriveService cloudDriveService = null)
        {
            _settings = settings ?? throw new ArgumentNullException("settings");
            _passwordService = passwordService;
            _cloudDriveService = cloudDriveService;

            Text = "飞讯网络工具箱 - 登录";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 286);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(244, 247, 252);
            // If the icon cannot be extracted, the error is ignored and the dialog opens with the
            // default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(AppPaths.ExecutablePath);
            }
            catch
            {
            }
            BuildUi();
            _lockTimer = new Timer { Interval = 1000 };
            _lockTimer.Tick += OnLockTick;
            // Polls every second when the idle timeout is under a minute, otherwise every 30
            // seconds. With a 10-minute timeout, expiry can therefore be noticed up to 30 seconds
            // late.
            _idleTimer = new Timer
            {
                Interval = AppActivityMonitor.Shared.IdleTimeout < TimeSpan.FromMinutes(1) ? 1000 : 30000
            };
            _idleTimer.Tick += OnIdleTimerTick;
            // Starts counting before the form is shown, so idle time before the dialog appears
            // also counts.
            _idleTimer.Start();
            Shown += OnShown;
            FormClosed += OnFormClosed;
        }

        private void BuildUi()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                Padding = new Padding(24, 18, 24, 18)
            };
            // One height per row, in order: title, subtitle, an empty spacer row (row 2 gets no
            // control), prompt, password box, error, version, attempts (a percent row that takes
            // the leftover height), buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            Controls.Add(layout);

            Label title = new Label
            {
                Text = "飞讯网络工具箱",
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 35, 58),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(title, 0, 0);

            Label subtitle = new Label
            {
                Text = "VALNETOR NET OPS KIT",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(107, 122, 147),
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(subtitle, 0, 1);

            Label promptLabel = new Label
            {
                Text = "请输入访问口令",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(76, 92, 120),
                TextAlign = ContentAlignment.BottomLeft
            };
            layout.Controls.Add(promptLabel, 0, 3);

            _passwordBox = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true,
                MaxLength = 64,
                Font = new Font("Microsoft YaHei UI", 11f)
            };
            _passwordBox.KeyDown += OnPasswordKeyDown;
            _passwordBox.TextChanged += OnPasswordChanged;
            layout.Controls.Add(_passwordBox, 0, 4);

            _errorLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.BottomLeft
            };
            layout.Controls.Add(_errorLabel, 0, 5);

            _versionLabel = new Label
            {
                Text = "程序版本 v" + AppInfo.Version,
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(107, 122, 147),
                TextAlign = ContentAlignment.BottomLeft
            };
            layout.Controls.Add(_versionLabel, 0, 6);

            _attemptsLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(107, 122, 147),
                TextAlign = ContentAlignment.TopLeft
            };
            layout.Controls.Add(_attemptsLabel, 0, 7);

            TableLayoutPanel buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));

            _loginButton = new Button
            {
                Text = "进入工具箱",
                Dock = DockStyle.Fill,
                Height = 32,
                BackColor = Color.FromArgb(36, 104, 216),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 8, 0)
            };
            _loginButton.FlatAppearance.BorderSize = 0;
            _loginButton.Click += OnLoginClick;
            buttons.Controls.Add(_loginButton, 0, 0);

            Button cancelButton = new Button
            {
                Text = "取消",
                Dock = DockStyle.Fill,
                Height = 32,
                Margin = new Padding(0)
            };
            cancelButton.Click += OnCancelClick;
            buttons.Controls.Add(cancelButton, 1, 0);
            layout.Controls.Add(buttons, 0, 8);

            // Enter and Escape on the form are routed to the login and cancel buttons.
            AcceptButton = _loginButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// The sync starts here rather than in the constructor, because BeginInvoke in
        /// StartPasswordSync needs the window handle that exists once the form is shown.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            StartupTimer.Mark("登录窗口已显示(WinForms)");
            _passwordBox.Focus();
            StartPasswordSync();
        }

        private void StartPasswordSync()
        {
            if (_syncStarted || _passwordService == null)
            {
                return;
            }
            _syncStarted = true;
            // The cache load and the remote fetch both run off the UI thread. The fetch is awaited
            // synchronously inside the worker, so the two run one after the other.
            Task.Run(() =>
            {
                ToolboxPasswordRecord cached = null;
                ToolboxPasswordRecord remote = null;
                string error = null;
                try
                {
                    cached = _passwordService.LoadCache();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                try
                {
                    remote = _passwordService
                        .FetchAsync(System.Threading.CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception ex)
                {
                    // An error from the cache load takes precedence; an error from the fetch is
                    // recorded only when the cache load succeeded.
                    if (string.IsNullOrEmpty(error))
                    {
                        error = ex.Message;
                    }
                }
                // Both records are returned even if one call failed; a null field means that
                // source failed or returned nothing.
                return new PasswordSyncResult(cached, remote, error);
            }).ContinueWith(task =>
            {
                // The continuation runs on the thread pool. A disposed form or a faulted task is
                // dropped, so nothing is marshalled onto a closed window.
                if (IsDisposed || task.IsFaulted)
                {
                    return;
                }
                try
                {
                    // Marshals onto the UI thread, where AttemptLoginAsync reads _serverPassword.
                    // The empty catch absorbs the exception thrown if the handle is destroyed
                    // between the disposal check and this call.
                    BeginInvoke(new Action(() =>
                        ApplyPasswordSync(task.Result)));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Priority is usable remote, then usable cached, then null. For example, if the fetch
        /// failed but the cache holds a usable record, the cached record is chosen and the fetch
        /// error is logged. A null result here replaces any record that AttemptLoginAsync loaded
        /// earlier.
        /// </summary>
        private void ApplyPasswordSync(PasswordSyncResult result)
        {
            if (IsDisposed || result == null)
            {
                return;
            }
            if (result.Remote != null && result.Remote.IsUsable)
            {
                _serverPassword = result.Remote;
            }
            else if (result.Cached != null && result.Cached.IsUsable)
            {
                _serverPassword = result.Cached;
            }
            else
            {
                _serverPassword = null;
            }
            // The warning is logged even when a usable record was still chosen from the other
            // source.
            if (!string.IsNullOrEmpty(result.Error))
            {
                LogService.Warn("同步后台工具箱口令失败：" + result.Error);
            }
        }

        /// <summary>
        /// Carries the worker's outcome to the UI thread; its properties cannot be changed from
        /// outside.
        /// </summary>
        private sealed class PasswordSyncResult
        {
            public PasswordSyncResult(
                ToolboxPasswordRecord cached,
                ToolboxPasswordRecord remote,
                string error)
            {
                Cached = cached;
                Remote = remote;
                Error = error;
            }

            public ToolboxPasswordRecord Cached { get; private set; }
            public ToolboxPasswordRecord Remote { get; private set; }
            public string Error { get; private set; }
        }

        private void OnPasswordChanged(object sender, EventArgs e)
        {
            // While locked, the countdown message in the error label is left in place.
            if (!_locked)
            {
                _errorLabel.Text = string.Empty;
            }
        }

        private async void OnPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            // Suppressing the key press stops the Enter character from reaching the single-line
            // text box.
            e.SuppressKeyPress = true;
            await AttemptLoginAsync();
        }

        private async void OnLoginClick(object sender, EventArgs e)
        {
            await AttemptLoginAsync();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Shared by the Enter key and the login button. Every failed check counts toward the
        /// lockout limit; empty input and calls made while locked do not count.
        /// </summary>
        private async Task AttemptLoginAsync()
        {
            if (_locked)
            {
                // Refreshing the text also ends the lock if the 30 seconds have already passed.
                UpdateLockText();
                _passwordBox.Focus();
                return;
            }
            string password = _passwordBox.Text;
            if (string.IsNullOrEmpty(password))
            {
                _errorLabel.Text = "请输入登录密码";
                _passwordBox.Focus();
                return;
            }
            // If the background sync has not delivered a record yet, the cache is read
            // synchronously so a cached record still takes precedence over the settings hash.
            if (_serverPassword == null && _passwordService != null)
            {
                try
                {
                    ToolboxPasswordRecord cached = _passwordService.LoadCache();
                    if (cached != null && cached.IsUsable)
                    {
                        _serverPassword = cached;
                    }
                }
                catch
                {
                }
            }
            bool matched = _serverPassword != null
                ? ToolboxPasswordService.Verify(password, _serverPassword)
                : CryptoService.VerifyPassword(password, _settings.PasswordSalt, _settings.PasswordHash);
            if (matched)
            {
                _failedAttempts = 0;
                LogService.Info("登录成功");
                // Disabling input during the cloud login stops a second submission. The controls
                // are not re-enabled because the form closes on both outcomes.
                if (_cloudDriveService != null)
                {
                    _loginButton.Enabled = false;
                    _passwordBox.Enabled = false;
                    _errorLabel.Text = "正在连接云盘服务…";
                    bool cloudLogged = await _cloudDriveService.LoginAsync(password, System.Threading.CancellationToken.None);
                    // The form may have closed during the await, for example through the idle
                    // timer, so it must not be touched afterwards.
                    if (IsDisposed)
                    {
                        return;
                    }
                    // A failed cloud login is only logged; the local login still succeeds with OK.
                    if (!cloudLogged)
                    {
                        LogService.Warn("云盘服务登录未建立：" + (_cloudDriveService.LastLoginError ?? "未知错误"));
                    }
                }
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _failedAttempts += 1;
            _errorLabel.Text = "密码不正确，请重新输入";
            // A limit of zero or less falls back to 5. With 5, the third failure shows 2 attempts
            // left, and the fifth shows 0 and starts the lockout.
            int limit = _settings.LoginAttemptLimit > 0 ? _settings.LoginAttemptLimit : 5;
            _attemptsLabel.Text = string.Format("还可尝试 {0} 次", Math.Max(0, limit - _failedAttempts));
            LogService.Warn("登录失败，累计 " + _failedAttempts.ToString() + " 次");
            if (_failedAttempts >= limit)
            {
                StartLockout();
            }
            _passwordBox.SelectAll();
            _passwordBox.Focus();
        }

        private void StartLockout()
        {
            _locked = true;
            // UTC keeps the countdown unaffected by local time zone or daylight-saving changes.
            _lockUntil = DateTime.UtcNow.AddSeconds(30);
            _lockTimer.Start();
            UpdateLockText();
        }

        private void OnLockTick(object sender, EventArgs e)
        {
            UpdateLockText();
        }

        private void UpdateLockText()
        {
            // Rounds up, so 29.2 seconds left shows as 30. Once the value reaches 0 or below, the
            // lock is cleared.
            int seconds = (int)Math.Ceiling((_lockUntil - DateTime.UtcNow).TotalSeconds);
            if (!_locked || seconds <= 0)
            {
                // Also clears the attempt count, so the full limit applies again after a lockout.
                _locked = false;
                _failedAttempts = 0;
                _lockTimer.Stop();
                _errorLabel.Text = string.Empty;
                _attemptsLabel.Text = string.Empty;
                return;
            }
            _errorLabel.Text = string.Format("尝试次数过多，请 {0} 秒后重试", seconds);
        }

        private void OnIdleTimerTick(object sender, EventArgs e)
        {
            if (IsDisposed || !AppActivityMonitor.Shared.IsExpired)
            {
                return;
            }
            // Both timers stop before Close so no further tick runs against the closing form.
            _idleTimer.Stop();
            _lockTimer.Stop();
            LogService.Info("登录窗口空闲 " + AppActivityMonitor.Shared.IdleTimeout.TotalMinutes.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " 分钟，自动退出。");
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Both timers are stopped and disposed here, since the form created them and no other
            // code holds them.
            _lockTimer.Stop();
            _lockTimer.Dispose();
            _idleTimer.Stop();
            _idleTimer.Dispose();
        }
    }
}
