/*
 * Drives the tools tab and runs every download of the program, tools and cloud files alike,
 * through TransferAsync guarded by _taskCts, so at most one transfer is active. RefreshAsync loads
 * the tool list, ApplyFilter derives VisibleItems from it, and DeployAsync chains each tool's
 * download with waiting for its run to end. Rows hear progress through a report callback, the task
 * panel through properties; listeners get one PropertyChanged with an empty name, plus events for
 * list changes, toasts and error details. Recent downloads persist in a JSON file in the data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ElsaNex.ViewModels
{
    /// <summary>
    /// The tools tab and the one download task that both tabs share. Called on the UI thread;
    /// awaits resume there, so the lists change only on that thread.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>Explorer's right-click menu on a folder's background.</summary>
        private const string ContextMenuKey = @"Software\Classes\Directory\Background\shell\ElsaNex";
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Every tool from the last successful refresh.
        /// </summary>
        private readonly List<DownloadItemViewModel> _items = new List<DownloadItemViewModel>();
        /// <summary>
        /// Loaded once in the constructor; new entries go to the front, which keeps it newest
        /// first.
        /// </summary>
        private readonly List<RecentDownload> _recent;
        private readonly string _recentPath = Path.Combine(AppPaths.DataDirectory, "recent.json");
        /// <summary>
        /// Non-null exactly while a transfer runs; its presence is the busy flag TransferAsync
        /// checks, and CancelDownload and Dispose cancel through it.
        /// </summary>
        private CancellationTokenSource _taskCts;
        private string _query = string.Empty;
        private DateTime _lastRefreshUtc;
        /// <summary>
        /// Path of the latest completed transfer, read by RevealResult, and by DeployAsync and
        /// DownloadCloudAsync right after their own transfer completes.
        /// </summary>
        private string _lastCompletedPath;
        /// <summary>
        /// A cached registry check, refreshed only at construction and after RepairContextMenu.
        /// </summary>
        private bool _contextMenuInstalled;

        public MainViewModel(SettingsService settingsService, HttpClient httpClient)
        {
            _settings = settingsService.Current;
            _httpClient = httpClient;
            // A missing file gives an empty history, as does content that deserializes to null.
            _recent = File.Exists(_recentPath)
                ? JsonConvert.DeserializeObject<List<RecentDownload>>(File.ReadAllText(_recentPath, Encoding.UTF8)) ?? new List<RecentDownload>()
                : new List<RecentDownload>();
            VisibleItems = new List<DownloadItemViewModel>();
            StatusText = "就绪";
            ResetTaskPanel("暂无任务", "从左侧列表选择工具开始下载");
            _contextMenuInstalled = ReadContextMenuInstalled();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler VisibleItemsChanged;
        public event EventHandler<UiNotification> NotificationRequested;
        public event EventHandler<string> ErrorDetailsRequested;

        public string Query
        {
            get { return _query; }
            set
            {
                // Null is stored as empty, which ApplyFilter treats as no filter; each assignment
                // refilters at once.
                _query = value ?? string.Empty;
                ApplyFilter();
            }
        }

        public IReadOnlyList<DownloadItemViewModel> VisibleItems { get; private set; }

        public string CountText
        {
            get
            {
                // With a query matching 3 of 12 tools this reads "显示 3 / 共 12 个工具"; when nothing
                // is hidden only the total is shown.
                return VisibleItems.Count == _items.Count
                    ? string.Format(CultureInfo.InvariantCulture, "共 {0} 个工具", _items.Count)
                    : string.Format(CultureInfo.InvariantCulture, "显示 {0} / 共 {1} 个工具", VisibleItems.Count, _items.Count);
            }
        }

        public string StatusText { get; private set; }
        public StatusKind StatusKind { get; private set; }

        public string LastRefreshText
        {
            // default(DateTime) marks that no refresh has succeeded yet.
            get { return _lastRefreshUtc == default(DateTime) ? "尚未同步" : Format.Relative(_lastRefreshUtc) + "同步"; }
        }

        public bool IsContextMenuInstalled
        {
            get { return _contextMenuInstalled; }
        }

        public string VersionText
        {
            get { return "飞讯网络 " + AppInfo.Version; }
        }

        public string TaskTitle { get; private set; }
        public string TaskSubtitle { get; private set; }
        public string SpeedText { get; private set; }
        public string EtaText { get; private set; }
        public string SizeText { get; private set; }
        public string DeployText { get; private set; }
        public double CurrentPercent { get; private set; }

        public bool CanCancel
        {
            // False once Cancel was requested, so a second cancel click does nothing while the
            // transfer winds down.
            get { return _taskCts != null && !_taskCts.IsCancellationRequested; }
        }

        public bool HasCompletedTask
        {
            get { return _lastCompletedPath != null; }
        }

        public bool IsLoading { get; private set; }
        public bool IsDeploying { get; private set; }

        /// <summary>A download runs, or a deploy, which holds the task between its downloads.</summary>
        public bool IsTaskActive
        {
            // IsDeploying spans the whole deploy loop, so the task stays active between one tool's
            // download and the next, when _taskCts is null.
            get { return _taskCts != null || IsDeploying; }
        }

        public int FirstDeployCount
        {
            get { return _items.Count(item => item.FirstDeploy); }
        }

        public string DeployButtonText
        {
            get
            {
                if (IsDeploying) return "部署中…";
                return FirstDeployCount > 0 ? "首次部署 (" + FirstDeployCount.ToString(CultureInfo.InvariantCulture) + ")" : "首次部署";
            }
        }

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(ErrorText); }
        }

        public string ErrorText { get; private set; }

        /// <summary>Newest first.</summary>
        public IReadOnlyList<RecentDownload> Recent
        {
            get { return _recent; }
        }

        private string DownloadDirectory
        {
            // An empty setting falls back to the temp folder; otherwise references such as
            // %USERPROFILE% are expanded on each read.
            get { return string.IsNullOrEmpty(_settings.DownloadDirectory) ? AppPaths.DefaultDownloadDirectory : Environment.ExpandEnvironmentVariables(_settings.DownloadDirectory); }
        }

        public Task InitializeAsync()
        {
            return RefreshAsync();
        }

        /// <summary>
        /// Fetches the tool list. A failure is kept in ErrorText and its details are raised once;
        /// it is not thrown, so the caller shows no second message.
        /// </summary>
        public async Task RefreshAsync()
        {
            // A refresh already in flight makes this call return at once, without waiting for it.
            if (IsLoading) return;
            IsLoading = true;
            SetStatus("正在同步工具清单…", StatusKind.Busy);
            Uri address = _settings.BackendUri("api/tools");
            try
            {
                // No ConfigureAwait(false) here: the continuation has to resume on the UI thread
                // that owns the lists.
                string json = await _httpClient.GetStringAsync(address);
                List<DownloadItemViewModel> items = JsonConvert.DeserializeObject<List<DownloadItemViewModel>>(json) ?? new List<DownloadItemViewModel>();
                for (int i = 0; i < items.Count; i++)
                {
                    // Index counts from 1 for display; a relative Url from the list is made
                    // absolute against ServerUrl, which DownloadToolAsync needs to build its Uri.
                    items[i].Index = i + 1;
                    items[i].Url = _settings.BackendUri(items[i].Url).AbsoluteUri;
                }
                // The list is replaced only after the whole reply parsed, so a bad reply leaves
                // the old tools in place.
                _items.Clear();
                _items.AddRange(items);
                _lastRefreshUtc = DateTime.UtcNow;
                ErrorText = null;
                SetStatus(string.Format(CultureInfo.InvariantCulture, "工具清单已同步，共 {0} 个工具", items.Count), StatusKind.Success);
                LogService.Info("工具清单已同步：" + items.Count.ToString(CultureInfo.InvariantCulture) + " 个工具");
            }
            catch (Exception ex)
            {
                StringBuilder details = new StringBuilder("无法获取工具清单：" + address);
                // Walks the exception chain and skips a message that merely repeats its inner one,
                // so an outer and inner exception with the same text add one line, not two.
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    if (inner.InnerException == null || inner.Message != inner.InnerException.Message) details.AppendLine().Append(inner.Message);
                }
                ErrorText = details.ToString();
                SetStatus("工具清单同步失败：" + ex.GetBaseException().Message, StatusKind.Danger);
                LogService.Error("同步工具清单失败", ex);
                ErrorDetailsRequested?.Invoke(this, ErrorText);
            }
            finally
            {
                // ApplyFilter in finally raises the change events on both paths, so the new status
                // and IsLoading reach the view either way.
                IsLoading = false;
                ApplyFilter();
            }
        }

        public void ClearQuery()
        {
            Query = string.Empty;
        }

        public async Task DownloadAsync(DownloadItemViewModel item)
        {
            if (item == null) return;
            await DownloadToolAsync(item);
        }

        private Task<DownloadState> DownloadToolAsync(DownloadItemViewModel item, bool deployStep = false)
        {
            // The file name is the last segment of the unescaped URL path, e.g.
            // ".../tools/My%20Tool.zip" gives "My Tool.zip"; the query string does not count.
            string fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(item.Url).AbsolutePath));
            // Tools keep their own name, replacing a file of that name, and are checked against
            // the list's size and hash.
            return TransferAsync(item.Name, item.Url, DownloadDirectory, fileName, false, deployStep, item.Size, item.Sha256, delegate(DownloadState state, double progress)
            {
                item.State = state;
                item.Progress = progress;
            });
        }

        /// <summary>
        /// Downloads a cloud file under a name not yet taken in the target directory. The outcome
        /// is told through the item's State, never thrown.
        /// </summary>
        public async Task DownloadCloudAsync(CloudFileViewModel item, string url, string fileName, string targetDirectory)
        {
            if (item == null) return;
            // GetFileName drops any directory part of the given name, so the file is created
            // directly in targetDirectory; no size or hash is passed, so CheckFile accepts
            // whatever arrives.
            DownloadState outcome = await TransferAsync(item.Name, url, targetDirectory, Path.GetFileName(fileName), true, false, 0, null, delegate(DownloadState state, double progress)
            {
                item.State = state;
                item.Progress = progress;
            });
            // _lastCompletedPath was just set by this transfer, since only one runs at a time.
            if (outcome == DownloadState.Completed) item.DownloadedFilePath = _lastCompletedPath;
        }

        public void CancelDownload()
        {
            if (CanCancel)
            {
                // Cancelling the token also disposes the HTTP response, through the registration
                // made in TransferAsync.
                _taskCts.Cancel();
                OnChanged();
            }
        }

        public void RevealResult()
        {
            if (_lastCompletedPath != null) ShellService.RevealFile(_lastCompletedPath);
        }

        public void OpenDownloadsFolder()
        {
            ShellService.OpenFolder(DownloadDirectory);
        }

        public void OpenLogs()
        {
            ShellService.OpenFile(LogService.CurrentFile);
        }

        public void CopyLink(DownloadItemViewModel item)
        {
            if (item == null || string.IsNullOrEmpty(item.Url)) return;
            // Clipboard.SetText needs an STA thread; the UI thread is one under Main's STAThread
            // attribute.
            Clipboard.SetText(item.Url);
            Notify("已复制下载地址", item.Name, StatusKind.Success, 2500);
        }

        public void ClearRecentHistory()
        {
            _recent.Clear();
            SaveRecent();
            OnChanged();
        }

        /// <summary>
        /// Downloads and runs every tool marked for first deploy, in list order, each run ending
        /// before the next download starts. A cancel ends the whole deploy.
        /// </summary>
        public async Task DeployAsync()
        {
            // Refuses, rather than queues, while any transfer or deploy is running.
            if (IsTaskActive) return;
            List<DownloadItemViewModel> targets = _items.Where(item => item.FirstDeploy).ToList();
            if (targets.Count == 0) return;
            IsDeploying = true;
            int deployed = 0;
            LogService.Info("开始首次部署：" + targets.Count.ToString(CultureInfo.InvariantCulture) + " 个工具");
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    DownloadItemViewModel item = targets[i];
                    string step = string.Format(CultureInfo.InvariantCulture, "首次部署 {0}/{1}：{2}", i + 1, targets.Count, item.Name);
                    DeployText = step + "（下载中）";
                    OnChanged();
                    DownloadState state = await DownloadToolAsync(item, true);
                    // A cancel ends the whole loop; a failed download only skips that tool's run
                    // and moves on.
                    if (state == DownloadState.Canceled) break;
                    if (state != DownloadState.Completed) continue;
                    // _lastCompletedPath now names this tool's file, since DownloadToolAsync has
                    // just completed it.
                    item.State = DownloadState.Running;
                    DeployText = step + "（运行中，等待结束）";
                    OnChanged();
                    try
                    {
                        // Waits for the started program to exit before the next download; an
                        // exception starting it marks only this tool as failed.
                        await RunAndWaitAsync(_lastCompletedPath);
                        item.State = DownloadState.Completed;
                        deployed++;
                    }
                    catch (Exception ex)
                    {
                        item.State = DownloadState.Failed;
                        LogService.Error("首次部署运行失败：" + item.Name, ex);
                    }
                }
            }
            finally
            {
                // The summary runs on every exit path, cancel included; e.g. 2 of 3 tools done
                // shows "2/3" with a warning toast.
                IsDeploying = false;
                DeployText = string.Format(CultureInfo.InvariantCulture, "首次部署结束：{0}/{1} 个工具已完成", deployed, targets.Count);
                LogService.Info(DeployText);
                Notify("首次部署", DeployText, deployed == targets.Count ? StatusKind.Success : StatusKind.Warning, 5000);
                OnChanged();
            }
        }

        /// <summary>
        /// Writes Explorer's right-click entry that starts this exe, under the current user.
        /// </summary>
        public ContextMenuOutcome RepairContextMenu()
        {
            ContextMenuOutcome outcome;
            try
            {
                using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ContextMenuKey + @"\command"))
                {
                    // The command key's default value is the command line: null means nothing was
                    // there, and a different value means it pointed elsewhere, e.g. at a moved
                    // exe.
                    string current = command.GetValue(string.Empty) as string;
                    outcome = current == null ? ContextMenuOutcome.Created
                        : string.Equals(current, ContextMenuCommand, StringComparison.OrdinalIgnoreCase) ? ContextMenuOutcome.AlreadyInstalled
                        : ContextMenuOutcome.Repaired;
                    command.SetValue(string.Empty, ContextMenuCommand);
                }
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(ContextMenuKey))
                {
                    entry.SetValue(string.Empty, "打开" + AppInfo.ProductName);
                    entry.SetValue("Icon", AppPaths.ExecutablePath);
                }
            }
            catch (Exception ex)
            {
                outcome = ContextMenuOutcome.Failed;
                LogService.Error("写入右键菜单失败", ex);
            }
            // Re-reads the registry rather than trusting outcome, so the flag matches what was
            // actually written even after a failure.
            _contextMenuInstalled = ReadContextMenuInstalled();
            switch (outcome)
            {
                case ContextMenuOutcome.Created: Notify("右键菜单", "已添加到资源管理器右键菜单", StatusKind.Success, 3000); break;
                case ContextMenuOutcome.Repaired: Notify("右键菜单", "右键菜单已修复，指向当前程序", StatusKind.Success, 3000); break;
                case ContextMenuOutcome.AlreadyInstalled: Notify("右键菜单", "右键菜单已安装，无需修复", StatusKind.Neutral, 3000); break;
                default: Notify("右键菜单", "右键菜单写入失败，详见日志", StatusKind.Danger, 4000); break;
            }
            OnChanged();
            return outcome;
        }

        public void Dispose()
        {
            // Cancels a running transfer; removing its .part file is left to that transfer's own
            // catch.
            if (_taskCts != null) _taskCts.Cancel();
        }

        private static string ContextMenuCommand
        {
            // Quoted so an executable path containing spaces stays one argument to the shell.
            get { return "\"" + AppPaths.ExecutablePath + "\""; }
        }

        private static bool ReadContextMenuInstalled()
        {
            try
            {
                using (RegistryKey command = Registry.CurrentUser.OpenSubKey(ContextMenuKey + @"\command"))
                {
                    return command != null && string.Equals(command.GetValue(string.Empty) as string, ContextMenuCommand, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Task RunAndWaitAsync(string path)
        {
            return Task.Run(delegate
            {
                // Shell execute lets the file be an installer or any registered type, and the
                // working directory is its folder so files beside it resolve; Process.Start
                // returns null when no new process was started, and then nothing is awaited.
                using (Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) }))
                {
                    if (process != null) process.WaitForExit();
                }
            });
        }

        /// <summary>
        /// The one download task: streams into a ".part" file, checks it against the expected hash
        /// or size, then gives it its name. Whatever fails or is canceled leaves no file behind.
        /// While a deploy runs, only its own steps may start one.
        /// </summary>
        private async Task<DownloadState> TransferAsync(string title, string url, string directory, string fileName, bool uniqueName, bool deployStep, long expectedSize, string expectedSha256, Action<DownloadState, double> report)
        {
            // A refused call returns Failed without calling report, so the refused row keeps what
            // it showed.
            if (_taskCts != null || (IsDeploying && !deployStep))
            {
                Notify("下载", "当前已有下载任务，请等待完成或取消后再试。", StatusKind.Warning, 3000);
                return DownloadState.Failed;
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            // Set before the first await, so any call arriving while this one awaits sees the task
            // as busy.
            _taskCts = cts;
            ResetTaskPanel(title, "正在连接…");
            report(DownloadState.Connecting, 0);
            OnChanged();
            DownloadState outcome;
            string partial = null;
            try
            {
                Directory.CreateDirectory(directory);
                string target = Path.Combine(directory, fileName);
                if (uniqueName) target = UniquePath(target);
                // Data goes to target plus ".part", and only the rename after verification gives
                // it the real name, so a half-written file never carries it.
                partial = target + ".part";
                // ResponseHeadersRead returns once headers arrive, so the body streams through the
                // loop below instead of buffering in memory.
                using (HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                using (cts.Token.Register(response.Dispose))
                {
                    response.EnsureSuccessStatusCode();
                    // Content-Length wins; without it the list's size is used, and a total of 0
                    // keeps the percent at 0 throughout.
                    long total = response.Content.Headers.ContentLength ?? expectedSize;
                    TaskSubtitle = "正在下载";
                    report(DownloadState.Downloading, 0);
                    using (Stream source = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        Stopwatch watch = Stopwatch.StartNew();
                        TimeSpan lastShown = TimeSpan.Zero;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cts.Token);
                            received += read;
                            // Capped at 100 in case more arrives than announced; e.g. 5 MB of 20
                            // MB gives 25.
                            double percent = total > 0 ? Math.Min(100.0, received * 100.0 / total) : 0;
                            report(DownloadState.Downloading, percent);
                            // Panel text is refreshed at most every 250 ms, plus once on the final
                            // chunk when the total is known, while the row's percent updates on
                            // every chunk.
                            if (watch.Elapsed - lastShown >= TimeSpan.FromMilliseconds(250) || received == total)
                            {
                                lastShown = watch.Elapsed;
                                ShowProgress(received, total, watch.Elapsed, percent);
                            }
                        }
                    }
                }
                TaskSubtitle = "正在校验文件";
                report(DownloadState.Verifying, 100);
                OnChanged();
                // Hashing runs on the thread pool so a large file does not block the UI thread;
                // the await resumes back on the UI thread.
                string problem = await Task.Run(() => CheckFile(partial, expectedSize, expectedSha256));
                if (problem != null) throw new InvalidDataException(problem);
                // A cancel during verification still counts, so nothing is moved into place after
                // the user canceled.
                cts.Token.ThrowIfCancellationRequested();
                // File.Move fails when the target exists, so an older copy is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
                _lastCompletedPath = target;
                outcome = DownloadState.Completed;
                // The new entry goes first, with its size read from the final file on disk.
                _recent.Insert(0, new RecentDownload { Name = Path.GetFileName(target), SizeBytes = new FileInfo(target).Length, CompletedUtc = DateTime.UtcNow });
                SaveRecent();
                TaskSubtitle = "下载完成：" + target;
                LogService.Info("下载完成：" + url + " -> " + target);
                Notify("下载完成", title, StatusKind.Success, 3500);
            }
            catch (Exception ex)
            {
                // Any exception after a cancel request counts as canceled, whatever its type, such
                // as one raised by the disposed response.
                outcome = cts.IsCancellationRequested ? DownloadState.Canceled : DownloadState.Failed;
                TaskSubtitle = outcome == DownloadState.Canceled ? "已取消" : "下载失败：" + ex.Message;
                if (outcome == DownloadState.Canceled)
                {
                    LogService.Info("下载已取消：" + url);
                    Notify("已取消下载", title, StatusKind.Neutral, 3000);
                }
                else
                {
                    LogService.Error("下载失败：" + url, ex);
                    Notify("下载失败", title + "：" + ex.Message, StatusKind.Danger, 5000);
                }
                try
                {
                    // Deleting the partial file is guarded on its own, so a locked file is only
                    // logged and the outcome stays as set.
                    if (partial != null && File.Exists(partial)) File.Delete(partial);
                }
                catch (Exception deleteError)
                {
                    LogService.Warn("无法删除未完成的文件：" + deleteError.Message);
                }
            }
            // Cleared on every path before the final report, so code acting on that result, as
            // DeployAsync does, can start the next transfer.
            _taskCts = null;
            cts.Dispose();
            // Marks activity so a long download watched without input does not count as idle when
            // it ends.
            AppActivityMonitor.Shared.MarkActive();
            report(outcome, outcome == DownloadState.Completed ? 100 : 0);
            CurrentPercent = outcome == DownloadState.Completed ? 100 : 0;
            OnChanged();
            return outcome;
        }

        /// <summary>Null when the file is as the list says; otherwise what is wrong.</summary>
        private static string CheckFile(string path, long expectedSize, string expectedSha256)
        {
            // A given hash decides alone; the size is checked only when there is no hash.
            if (!string.IsNullOrEmpty(expectedSha256))
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    // BitConverter gives "AB-01-…"; removing the dashes yields plain hex, compared
                    // with the list's value ignoring case.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase) ? null : "文件校验失败：SHA-256 不一致";
                }
            }
            // A size of 0 or less skips this check.
            if (expectedSize > 0 && new FileInfo(path).Length != expectedSize)
            {
                return "文件校验失败：大小不一致";
            }
            return null;
        }

        /// <summary>"a.zip" becomes "a (1).zip", "a (2).zip", … until the name is free.</summary>
        private static string UniquePath(string path)
        {
            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string candidate = path;
            // Also skips a name whose .part file exists, so a second unfinished download of the
            // same name is not overwritten; e.g. an existing a.zip gives a (1).zip.
            for (int n = 1; File.Exists(candidate) || File.Exists(candidate + ".part"); n++)
            {
                candidate = Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", name, n, extension));
            }
            return candidate;
        }

        private void ShowProgress(long received, long total, TimeSpan elapsed, double percent)
        {
            // Average since the start, not momentary: 10 MB in 4 s shows 2.5 MB/s, and the
            // remaining time is (total − received) / speed.
            double speed = elapsed.TotalSeconds > 0 ? received / elapsed.TotalSeconds : 0;
            CurrentPercent = percent;
            SpeedText = "速度 " + Format.Bytes((long)speed) + "/s";
            EtaText = total > 0 && speed > 0 ? "剩余 " + Format.Duration(TimeSpan.FromSeconds((total - received) / speed)) : "剩余 --";
            SizeText = "大小 " + Format.Bytes(received) + (total > 0 ? " / " + Format.Bytes(total) : string.Empty);
            AppActivityMonitor.Shared.MarkActive();
            OnChanged();
        }

        private void ResetTaskPanel(string title, string subtitle)
        {
            TaskTitle = title;
            TaskSubtitle = subtitle;
            CurrentPercent = 0;
            SpeedText = "速度 --";
            EtaText = "剩余 --";
            SizeText = "大小 --";
        }

        private void ApplyFilter()
        {
            // Case-insensitive substring match on the name under the current culture; an item
            // without a name is hidden by any non-empty query.
            VisibleItems = string.IsNullOrEmpty(_query)
                ? _items.ToList()
                : _items.Where(item => (item.Name ?? string.Empty).IndexOf(_query, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            // VisibleItemsChanged tells the grid to rebind its rows; OnChanged refreshes
            // everything else.
            VisibleItemsChanged?.Invoke(this, EventArgs.Empty);
            OnChanged();
        }

        private void SaveRecent()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(_recentPath, JsonConvert.SerializeObject(_recent), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogService.Warn("无法保存最近下载记录：" + ex.Message);
            }
        }

        private void SetStatus(string text, StatusKind kind)
        {
            StatusText = text;
            StatusKind = kind;
            OnChanged();
        }

        private void Notify(string title, string message, StatusKind kind, int durationMs)
        {
            NotificationRequested?.Invoke(this, new UiNotification(title, message, kind, durationMs));
        }

        private void OnChanged()
        {
            // An empty property name tells listeners that any property may have changed, so each
            // change raises one event for all of them.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
