/*
 * Hosts the main window, which has a tool download tab driven by a view model and a cloud drive
 * tab that this class drives itself through the cloud drive service. The constructor builds the
 * controls, wires events, sizes the window and starts two timers: one redraws status every 500 ms
 * and the other checks for idle exit. Cloud browsing keeps a stack of folder locations, reloads
 * the current folder into a cached item list, and draws that list into the grid through the search
 * filter. Cloud downloads run one at a time through the view model. Files added to a FIFO queue
 * start once no tool download, deploy or cloud download is running. Every handler runs on the UI
 * thread; view model events are marshalled there through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;
using ElsaNex.ViewModels;

namespace ElsaNex.Views
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Owns the tool list, download state, status texts and recent history. The form reads all
        /// of these in RefreshUi and RefreshGrid, and disposes the view model when it closes.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly CloudDriveService _cloudDriveService;
        /// <summary>
        /// Fires every 500 ms and calls RefreshUi. This tick also ends toast notifications, since a
        /// toast only shows while the current time is before its expiry.
        /// </summary>
        private readonly System.Windows.Forms.Timer _uiTimer;
        /// <summary>
        /// Polls for the idle exit. The poll interval is chosen in the constructor from the idle
        /// timeout.
        /// </summary>
        private readonly System.Windows.Forms.Timer _idleTimer;
        /// <summary>
        /// Navigation stack for the cloud tab. Entry 0 is the root with id 0, and the last entry is
        /// the folder that gets listed. The path label is built from entries 1 onward.
        /// </summary>
        private readonly List<CloudFolderLocation> _cloudFolders = new List<CloudFolderLocation> { new CloudFolderLocation(0, "根目录") };
        /// <summary>
        /// Full, unfiltered contents of the current cloud folder, with folders sorted first. The
        /// search filter only hides rows when the grid is drawn; it never removes items from this
        /// list.
        /// </summary>
        private readonly List<CloudFileViewModel> _cloudItems = new List<CloudFileViewModel>();
        /// <summary>
        /// Maps a cloud FileId to the local path of a finished download. It survives folder
        /// navigation, so revisiting a folder shows those files as completed again. An entry is
        /// dropped when its local file has disappeared.
        /// </summary>
        private readonly Dictionary<string, string> _cloudCompletedFiles = new Dictionary<string, string>();
        /// <summary>
        /// FIFO of cloud files waiting to download. It is always kept in step with
        /// _cloudQueuedFileIds, which gives fast ordinal membership checks by FileId.
        /// </summary>
        private readonly Queue<CloudFileViewModel> _cloudTaskQueue = new Queue<CloudFileViewModel>();
        private readonly HashSet<string> _cloudQueuedFileIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set while ProcessCloudQueueAsync is draining the queue, so a second caller returns at
        /// once instead of starting a parallel drain.
        /// </summary>
        private bool _cloudQueueProcessing;
        private TabControl _mainTabs;
        private TabPage _toolsPage;
        private TabPage _cloudPage;
        private SplitContainer _split;
        private DataGridView _grid;
        private DataGridView _cloudGrid;
        private Label _cloudPathLabel;
        private Label _cloudCountHint;
        private TextBox _searchBox;
        private Button _refreshButton;
        private Button _deployButton;
        private Button _cloudBackButton;
        private Button _cloudRootButton;
        private Button _openFolderButton;
        private Button _contextMenuButton;
        private Button _cancelButton;
        private Button _revealButton;
        private Label _taskTitle;
        private Label _taskSubtitle;
        private Label _taskDetail;
        private Label _deployText;
        private ProgressBar _progress;
        private ListBox _recentList;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripStatusLabel _countLabel;
        private ToolStripStatusLabel _lastRefreshLabel;
        private ToolStripStatusLabel _contextMenuLabel;
        private ToolStripStatusLabel _versionLabel;
        private UiNotification _toast;
        /// <summary>
        /// UTC time after which the current toast stops overriding the status label text.
        /// </summary>
        private DateTime _toastUntilUtc;
        private CancellationTokenSource _cloudLoadCts;
        /// <summary>
        /// FileId of the cloud file currently downloading, or null. The context menu and
        /// QueueSelectedCloudFileAsync use it to refuse queuing that same file.
        /// </summary>
        private string _activeCloudFileId;
        /// <summary>
        /// Left at default(DateTime) until the first successful folder load; RefreshUi shows the
        /// "not yet synced" text while it has that value.
        /// </summary>
        private DateTime _cloudLastRefreshUtc;
        private StatusKind _cloudStatusKind;
        private string _cloudStatusText = "123 云盘尚未连接";
        private string _cloudFilter = string.Empty;
        /// <summary>
        /// True while LoadCloudFolderAsync runs. It blocks overlapping loads and navigation, and
        /// disables the refresh, back and root buttons.
        /// </summary>
        private bool _cloudLoading;
        /// <summary>
        /// False until the current folder has loaded once. Navigation resets it so that switching
        /// tabs triggers a load.
        /// </summary>
        private bool _cloudLoaded;

        public MainForm(SettingsService settingsService, System.Net.Http.HttpClient httpClient, CloudDriveService cloudDriveService)
        {
            if (settingsService == null) throw new ArgumentNullException("settingsService");
            if (httpClient == null) throw new ArgumentNullException("httpClient");
            if (cloudDriveService == null) throw new ArgumentNullException("cloudDriveService");
            // The form creates its own view model from the given settings and HTTP client. The
            // cloud service is shared and injected instead.
            _viewModel = new MainViewModel(settingsService, httpClient);
            _cloudDriveService = cloudDriveService;

            // BuildUi must run before WireEvents, because WireEvents subscribes to controls that
            // BuildUi creates. ApplyAdaptiveSize comes after both, since it sets the splitter
            // distance of the split container built here.
            BuildUi();
            WireEvents();
            ApplyAdaptiveSize();
            Text = "飞讯网络工具箱  v" + AppInfo.Version;
            // A failure to extract the executable's icon is ignored, and the window keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(AppPaths.ExecutablePath); } catch { }
            _uiTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _uiTimer.Tick += delegate { RefreshUi(); };
            _uiTimer.Start();
            // Uses a one-second poll when the idle timeout is under a minute and a 30-second poll
            // otherwise. With a 30-minute timeout, for example, the exit can happen up to about 30
            // seconds after the timeout expires.
            _idleTimer = new System.Windows.Forms.Timer { Interval = AppActivityMonitor.Shared.IdleTimeout < TimeSpan.FromMinutes(1.0) ? 1000 : 30000 };
            _idleTimer.Tick += delegate { CheckIdleTimeout(); };
            _idleTimer.Start();
            LogService.Info("空闲自动退出时间：" + AppActivityMonitor.Shared.IdleTimeout.TotalMinutes.ToString("0.##", CultureInfo.InvariantCulture) + " 分钟");
        }

        private void BuildUi()
        {
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(243, 246, 251);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 560);

            // The layout has three rows: a 64 px banner, a 52 px toolbar, and the split area,
            // which takes all remaining height.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8, 8, 8, 8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Controls.Add(root);

            Panel banner = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 23, 42) };
            root.Controls.Add(banner, 0, 0);
            Panel accent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Color.FromArgb(37, 99, 235) };
            banner.Controls.Add(accent);
            Label title = new Label { Text = "飞讯网络工具箱", Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold, GraphicsUnit.Point), ForeColor = Color.White, AutoSize = true, Location = new Point(20, 9) };
            banner.Controls.Add(title);
            Label sub = new Label { Text = "VALNETOR NET OPS KIT", Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point), ForeColor = Color.FromArgb(148, 163, 184), AutoSize = true, Location = new Point(22, 39) };
            banner.Controls.Add(sub);
            Label version = new Label { Text = "程序版本 v" + AppInfo.Version, ForeColor = Color.FromArgb(191, 219, 254), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point), Dock = DockStyle.Right, Width = 170, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0) };
            banner.Controls.Add(version);

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 6, 0, 0) };
            root.Controls.Add(toolbar, 0, 1);
            Label searchLabel = new Label { Text = "搜索", AutoSize = true, Margin = new Padding(0, 8, 4, 0) };
            toolbar.Controls.Add(searchLabel);
            _searchBox = new TextBox { Width = 260, Margin = new Padding(0, 4, 10, 4) };
            toolbar.Controls.Add(_searchBox);
            _deployButton = CreateToolbarButton("首次部署", Color.FromArgb(194, 65, 12), Color.White);
            _refreshButton = CreateToolbarButton("刷新清单", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            _openFolderButton = CreateToolbarButton("下载目录", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            _contextMenuButton = CreateToolbarButton("右键菜单", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            Button logButton = CreateToolbarButton("日志", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            // The back and root buttons only apply to the cloud tab. They start hidden, and
            // UpdateToolbarForActiveTab swaps them with the deploy and context menu buttons when
            // the tab changes.
            _cloudBackButton = CreateToolbarButton("返回上级", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            _cloudRootButton = CreateToolbarButton("根目录", Color.FromArgb(230, 236, 247), Color.FromArgb(22, 35, 58));
            _cloudBackButton.Visible = false;
            _cloudRootButton.Visible = false;
            toolbar.Controls.Add(_deployButton);
            toolbar.Controls.Add(_refreshButton);
            toolbar.Controls.Add(_cloudBackButton);
            toolbar.Controls.Add(_cloudRootButton);
            toolbar.Controls.Add(_openFolderButton);
            toolbar.Controls.Add(_contextMenuButton);
            toolbar.Controls.Add(logButton);
            _openFolderButton.Click += delegate { OpenActiveDownloadFolder(); };
            _contextMenuButton.Click += delegate { _viewModel.RepairContextMenu(); };
            logButton.Click += delegate { _viewModel.OpenLogs(); };

            // The 720 px splitter distance here is provisional; ApplyAdaptiveSize and
            // OnFormResized recompute it from the window width.
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 720, SplitterWidth = 6, BackColor = Color.FromArgb(220, 227, 239) };
            root.Controls.Add(_split, 0, 2);

            TableLayoutPanel toolsHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 0, 4, 0) };
            toolsHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            toolsHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // OwnerDrawFixed hands all tab header painting to OnMainTabDrawItem. Fixed size mode
            // keeps every header at 108×30.
            _mainTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.Normal,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                ItemSize = new Size(108, 30)
            };
            _toolsPage = new TabPage("工具下载") { BackColor = Color.White, Padding = new Padding(0) };
            _cloudPage = new TabPage("网盘下载") { BackColor = Color.White, Padding = new Padding(0) };
            _toolsPage.Controls.Add(toolsHost);
            _mainTabs.TabPages.Add(_toolsPage);
            _mainTabs.TabPages.Add(_cloudPage);
            _split.Panel1.Controls.Add(_mainTabs);

            Label tableTitle = new Label { Text = "工具下载", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold, GraphicsUnit.Point), ForeColor = Color.FromArgb(22, 35, 58), TextAlign = ContentAlignment.MiddleLeft };
            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.AutoGenerateColumns = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.RowHeadersVisible = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersHeight = 32;
            _grid.RowTemplate.Height = 30;
            _grid.ScrollBars = ScrollBars.Vertical;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 236, 247);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(22, 35, 58);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(210, 226, 250);
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(22, 35, 58);
            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            EnableDoubleBuffer(_grid);
            // Column order matters: RefreshGridProgressCells writes state to cell 5 and progress
            // to cell 6, and skips rows with fewer than seven cells.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", FillWeight = 6F, MinimumWidth = 38, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "工具名称", FillWeight = 40F, MinimumWidth = 200, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "版本/分类", FillWeight = 13F, MinimumWidth = 80, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "大小", FillWeight = 11F, MinimumWidth = 70, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "首次部署", FillWeight = 10F, MinimumWidth = 86, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "状态", FillWeight = 10F, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "进度", FillWeight = 8F, MinimumWidth = 55, SortMode = DataGridViewColumnSortMode.NotSortable });
            toolsHost.Controls.Add(tableTitle, 0, 0);
            toolsHost.Controls.Add(_grid, 0, 1);

            TableLayoutPanel cloudHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(0, 0, 4, 0) };
            cloudHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            cloudHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            cloudHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            _cloudPage.Controls.Add(cloudHost);

            Panel cloudTitleBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 250, 253), Padding = new Padding(4, 4, 4, 3) };
            _cloudPathLabel = new Label { Text = "123 云盘 / 根目录", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point), ForeColor = Color.FromArgb(28, 46, 73), TextAlign = ContentAlignment.MiddleLeft };
            _cloudCountHint = new Label { Text = "双击文件夹进入，双击文件下载", Dock = DockStyle.Right, Width = 250, ForeColor = Color.FromArgb(107, 122, 147), TextAlign = ContentAlignment.MiddleRight };
            cloudTitleBar.Controls.Add(_cloudPathLabel);
            cloudTitleBar.Controls.Add(_cloudCountHint);
            cloudHost.Controls.Add(cloudTitleBar, 0, 0);

            _cloudGrid = new DataGridView();
            _cloudGrid.Dock = DockStyle.Fill;
            _cloudGrid.ReadOnly = true;
            _cloudGrid.AllowUserToAddRows = false;
            _cloudGrid.AllowUserToDeleteRows = false;
            _cloudGrid.AllowUserToResizeRows = false;
            _cloudGrid.MultiSelect = false;
            _cloudGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _cloudGrid.AutoGenerateColumns = false;
            _cloudGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _cloudGrid.RowHeadersVisible = false;
            _cloudGrid.BackgroundColor = Color.White;
            _cloudGrid.BorderStyle = BorderStyle.FixedSingle;
            _cloudGrid.EnableHeadersVisualStyles = false;
            _cloudGrid.ColumnHeadersHeight = 32;
            _cloudGrid.RowTemplate.Height = 32;
            _cloudGrid.ScrollBars = ScrollBars.Vertical;
            _cloudGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 236, 247);
            _cloudGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(22, 35, 58);
            _cloudGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            _cloudGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(210, 226, 250);
            _cloudGrid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(22, 35, 58);
            _cloudGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
            EnableDoubleBuffer(_cloudGrid);
            // Same seven-column shape as the tool grid. Cell 5 is status, which is also the click
            // target for opening a finished file, and cell 6 is progress.
            // RefreshCloudGridProgressCells updates both in place.
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", FillWeight = 6F, MinimumWidth = 38, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "文件名", FillWeight = 39F, MinimumWidth = 210, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "类型", FillWeight = 10F, MinimumWidth = 62, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "大小", FillWeight = 11F, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "修改时间", FillWeight = 16F, MinimumWidth = 118, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "状态", FillWeight = 10F, MinimumWidth = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
            _cloudGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "进度", FillWeight = 8F, MinimumWidth = 55, SortMode = DataGridViewColumnSortMode.NotSortable });
            cloudHost.Controls.Add(_cloudGrid, 0, 1);

            Label cloudFooter = new Label { Text = "双击文件下载到 D:\\；重名时自动生成不重复文件名。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(90, 106, 132), TextAlign = ContentAlignment.MiddleLeft };
            cloudHost.Controls.Add(cloudFooter, 0, 2);

            ContextMenuStrip cloudMenu = new ContextMenuStrip();
            ToolStripMenuItem cloudDownloadMenu = new ToolStripMenuItem("立即下载(&D)");
            ToolStripMenuItem cloudQueueMenu = new ToolStripMenuItem("加入任务队列(&Q)");
            ToolStripMenuItem cloudRemoveQueueMenu = new ToolStripMenuItem("从任务队列移除(&R)");
            ToolStripMenuItem cloudRefreshMenu = new ToolStripMenuItem("刷新目录");
            cloudDownloadMenu.Click += async delegate { await DownloadSelectedCloudFileAsync(); };
            cloudQueueMenu.Click += async delegate { await QueueSelectedCloudFileAsync(); };
            cloudRemoveQueueMenu.Click += delegate { RemoveSelectedCloudFileFromQueue(); };
            cloudRefreshMenu.Click += async delegate { await LoadCloudFolderAsync(true); };
            cloudMenu.Items.Add(cloudDownloadMenu);
            cloudMenu.Items.Add(cloudQueueMenu);
            cloudMenu.Items.Add(cloudRemoveQueueMenu);
            cloudMenu.Items.Add(cloudRefreshMenu);
            // Enables menu items from the selected row when the menu opens. "Download now" needs a
            // non-folder file that is neither completed nor queued, with no view model task
            // active. "Queue" needs the same file state and allows an active task, but refuses the
            // file currently downloading. "Remove" needs the file's id to be in the queue set.
            cloudMenu.Opening += delegate
            {
                CloudFileViewModel cloudItem = GetSelectedCloudItem();
                bool canAct = cloudItem != null && !cloudItem.IsFolder;
                cloudDownloadMenu.Enabled = canAct &&
                    cloudItem.State != DownloadState.Completed &&
                    cloudItem.State != DownloadState.Queued &&
                    !_viewModel.IsTaskActive;
                cloudQueueMenu.Enabled = canAct &&
                    cloudItem.State != DownloadState.Completed &&
                    cloudItem.State != DownloadState.Queued &&
                    !string.Equals(cloudItem.FileId, _activeCloudFileId, StringComparison.Ordinal);
                cloudRemoveQueueMenu.Enabled = cloudItem != null && _cloudQueuedFileIds.Contains(cloudItem.FileId);
            };
            _cloudGrid.ContextMenuStrip = cloudMenu;

            TableLayoutPanel rightColumns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4, 0, 0, 0) };
            rightColumns.RowStyles.Add(new RowStyle(SizeType.Absolute, 286F));
            rightColumns.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _split.Panel2.Controls.Add(rightColumns);

            GroupBox taskBox = new GroupBox { Text = "当前任务", Dock = DockStyle.Fill, Padding = new Padding(10) };
            rightColumns.Controls.Add(taskBox, 0, 0);
            TableLayoutPanel taskPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            taskPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            taskBox.Controls.Add(taskPanel);
            _taskTitle = new Label { Text = "暂无任务", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold, GraphicsUnit.Point), ForeColor = Color.FromArgb(22, 35, 58) };
            taskPanel.Controls.Add(_taskTitle, 0, 0);
            _taskSubtitle = new Label { Text = "从左侧列表选择工具开始下载", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(76, 92, 120) };
            taskPanel.Controls.Add(_taskSubtitle, 0, 1);
            _progress = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            taskPanel.Controls.Add(_progress, 0, 2);
            _taskDetail = new Label { Text = "速度 --   剩余 --   大小 --", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(76, 92, 120) };
            taskPanel.Controls.Add(_taskDetail, 0, 3);
            _deployText = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(194, 65, 12) };
            taskPanel.Controls.Add(_deployText, 0, 4);
            TableLayoutPanel buttonRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            _cancelButton = new Button { Text = "取消任务", Dock = DockStyle.Fill, Height = 28, Enabled = false, Margin = new Padding(0, 0, 6, 0) };
            _revealButton = new Button { Text = "打开文件位置", Dock = DockStyle.Fill, Height = 28, Enabled = false, Margin = new Padding(0) };
            buttonRow.Controls.Add(_cancelButton, 0, 0);
            buttonRow.Controls.Add(_revealButton, 1, 0);
            taskPanel.Controls.Add(buttonRow, 0, 5);
            TableLayoutPanel quickRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            quickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            quickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            Button openFolderQuick = new Button { Text = "打开下载目录", Dock = DockStyle.Fill, Height = 28, Margin = new Padding(0, 0, 6, 0) };
            Button clearSearchQuick = new Button { Text = "清空搜索", Dock = DockStyle.Fill, Height = 28, Margin = new Padding(0) };
            quickRow.Controls.Add(openFolderQuick, 0, 0);
            quickRow.Controls.Add(clearSearchQuick, 1, 0);
            taskPanel.Controls.Add(quickRow, 0, 6);
            openFolderQuick.Click += delegate { OpenActiveDownloadFolder(); };
            clearSearchQuick.Click += delegate { ClearActiveQuery(); };

            GroupBox recentBox = new GroupBox { Text = "最近下载", Dock = DockStyle.Fill, Padding = new Padding(10) };
            rightColumns.Controls.Add(recentBox, 0, 1);
            _recentList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            recentBox.Controls.Add(_recentList);
            Button clearRecent = new Button { Text = "清空记录", Dock = DockStyle.Bottom, Height = 30 };
            recentBox.Controls.Add(clearRecent);
            clearRecent.Click += delegate { _viewModel.ClearRecentHistory(); };

            ContextMenuStrip gridMenu = new ContextMenuStrip();
            ToolStripMenuItem download = new ToolStripMenuItem("下载");
            ToolStripMenuItem copy = new ToolStripMenuItem("复制下载地址");
            download.Click += async delegate { await DownloadSelectedAsync(); };
            copy.Click += delegate { CopySelectedLink(); };
            gridMenu.Items.Add(download);
            gridMenu.Items.Add(copy);
            // The tool grid's menu downloads or copies the link of the selected row.
            // GetSelectedItem returns null when no row is selected, and both actions then do
            // nothing.
            _grid.ContextMenuStrip = gridMenu;

            StatusStrip status = new StatusStrip { SizingGrip = false };
            _statusLabel = new ToolStripStatusLabel("就绪") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _countLabel = new ToolStripStatusLabel("共 0 个工具");
            _lastRefreshLabel = new ToolStripStatusLabel("尚未同步");
            _contextMenuLabel = new ToolStripStatusLabel("右键菜单：未知");
            _versionLabel = new ToolStripStatusLabel(_viewModel.VersionText);
            status.Items.Add(_statusLabel);
            status.Items.Add(_countLabel);
            status.Items.Add(_lastRefreshLabel);
            status.Items.Add(_contextMenuLabel);
            status.Items.Add(_versionLabel);
            Controls.Add(status);
            // The status strip is added straight to the form, outside the root layout table.
            status.BringToFront();
        }

        private static Button CreateToolbarButton(string text, Color backColor, Color foreColor)
        {
            // UseVisualStyleBackColor must be false, and the style must be flat, for the custom
            // BackColor to show. A zero border keeps the buttons flat.
            return new Button { Text = text, AutoSize = true, Height = 30, Margin = new Padding(0, 4, 8, 4), BackColor = backColor, ForeColor = foreColor, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, UseVisualStyleBackColor = false };
        }

        private void WireEvents()
        {
            // View model events may be raised off the UI thread, so each handler is routed through
            // RunOnUi before it touches controls.
            _viewModel.PropertyChanged += delegate { RunOnUi(delegate { RefreshUi(); }); };
            _viewModel.VisibleItemsChanged += delegate { RunOnUi(delegate { RefreshGrid(); }); };
            _viewModel.NotificationRequested += delegate(object sender, UiNotification args) { RunOnUi(delegate { ShowNotification(args); }); };
            _viewModel.ErrorDetailsRequested += delegate(object sender, string args) { RunOnUi(delegate { ShowErrorDetails(args); }); };
            // One search box serves both tabs. ApplySearchQuery sends the text to whichever tab is
            // selected.
            _searchBox.TextChanged += delegate { ApplySearchQuery(); };
            _refreshButton.Click += async delegate { await RefreshActiveAsync(); };
            _deployButton.Click += async delegate { await ConfirmDeployAsync(); };
            _cloudBackButton.Click += async delegate { await GoCloudUpAsync(); };
            _cloudRootButton.Click += async delegate { await GoCloudRootAsync(); };
            _cancelButton.Click += delegate { _viewModel.CancelDownload(); };
            _revealButton.Click += delegate { _viewModel.RevealResult(); };
            // A RowIndex of -1 means the header was double-clicked, and it is ignored.
            _grid.CellDoubleClick += async delegate(object sender, DataGridViewCellEventArgs args) { if (args.RowIndex >= 0) await DownloadSelectedAsync(); };
            _cloudGrid.CellDoubleClick += async delegate(object sender, DataGridViewCellEventArgs args) { if (args.RowIndex >= 0) await HandleCloudDoubleClickAsync(); };
            // A right click first selects the row under the mouse, so the context menu's Opening
            // handler reads that row.
            _cloudGrid.CellMouseDown += OnCloudGridCellMouseDown;
            // Column 5 is the status column. Clicking it on a completed row opens that row's
            // file, and OpenCompletedCloudFile ignores any other row. The row is the clicked one,
            // since Mono raises CellClick before the selection moves.
            _cloudGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs args) { if (args.RowIndex >= 0 && args.ColumnIndex == 5) OpenCompletedCloudFile(_cloudGrid.Rows[args.RowIndex].Tag as CloudFileViewModel); };
            _mainTabs.SelectedIndexChanged += async delegate { await OnActiveTabChangedAsync(); };
            _mainTabs.DrawItem += OnMainTabDrawItem;
            // Loading starts only once the window is visible, so the first fetch runs behind a
            // window that is already drawn.
            Shown += async delegate { StartupTimer.Mark("主窗口已显示"); await InitializeAsync(); };
            FormClosing += OnFormClosing;
            Resize += OnFormResized;
        }

        /// <summary>
        /// Failures are logged and shown in a warning box without closing the window. The finally
        /// block fills the grid and status either way, so a failed start still shows whatever state
        /// the view model has.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                await _viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                LogService.Error("主界面初始化失败", ex);
                MessageBox.Show(this, ex.Message, "初始化失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                RefreshGrid();
                RefreshUi();
            }
        }

        private bool IsCloudActive
        {
            // The null check covers calls made before BuildUi has created the tab control.
            get { return _mainTabs != null && _mainTabs.SelectedTab == _cloudPage; }
        }

        /// <summary>
        /// On the cloud tab this reloads the current folder directly. On the tool tab the refresh
        /// goes through RunActionAsync for its error dialog, grid refresh and queue drain.
        /// </summary>
        private async Task RefreshActiveAsync()
        {
            if (IsCloudActive)
            {
                await LoadCloudFolderAsync(true);
                return;
            }
            await RunActionAsync(delegate { return _viewModel.RefreshAsync(); });
        }

        private void ApplySearchQuery()
        {
            // A missing box or null text becomes an empty filter, which shows every row.
            string value = _searchBox == null ? string.Empty : (_searchBox.Text ?? string.Empty);
            if (IsCloudActive)
            {
                // The cloud filter is applied locally by redrawing from _cloudItems. No new
                // listing is fetched.
                _cloudFilter = value;
                RefreshCloudGrid();
            }
            else
            {
                _viewModel.Query = value;
            }
        }

        private void ClearActiveQuery()
        {
            if (IsCloudActive)
            {
                _cloudFilter = string.Empty;
                // Clearing the text also raises TextChanged, which runs ApplySearchQuery with an
                // empty value. The explicit reset and redraw here make the outcome independent of
                // that event.
                if (_searchBox != null) _searchBox.Text = string.Empty;
                RefreshCloudGrid();
            }
            else
            {
                if (_searchBox != null) _searchBox.Text = string.Empty;
                _viewModel.ClearQuery();
            }
        }

        private void OpenActiveDownloadFolder()
        {
            // On the cloud tab the folder opened is the same one downloads are written to: the D:
            // root when it can be written, otherwise the default download directory.
            if (IsCloudActive) ShellService.OpenFolder(GetCloudDestinationDirectory());
            else _viewModel.OpenDownloadsFolder();
        }

        private void OnMainTabDrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tabs = sender as TabControl;
            // Guards against draw requests for an index outside the current tab pages.
            if (tabs == null || e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
            bool selected = e.Index == tabs.SelectedIndex;
            Color back = selected ? Color.FromArgb(15, 23, 42) : Color.FromArgb(230, 236, 247);
            Color fore = selected ? Color.White : Color.FromArgb(22, 35, 58);
            Rectangle bounds = e.Bounds;
            using (SolidBrush backBrush = new SolidBrush(back))
            using (SolidBrush foreBrush = new SolidBrush(fore))
            using (Font font = new Font(tabs.Font, selected ? FontStyle.Bold : FontStyle.Regular))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                e.Graphics.FillRectangle(backBrush, bounds);
                e.Graphics.DrawString(tabs.TabPages[e.Index].Text, font, foreBrush, bounds, format);
                // The selected tab gets a dark fill, bold text and a 2 px accent line on its
                // bottom edge. Other tabs get a light fill and regular text.
                if (selected)
                {
                    using (Pen pen = new Pen(Color.FromArgb(37, 99, 235), 2F))
                        e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
                }
            }
        }

        private async Task OnActiveTabChangedAsync()
        {
            // Each tab keeps its own query. Putting the new tab's query into the box raises
            // TextChanged, which writes that same value back to the new tab, so nothing changes.
            if (_searchBox != null) _searchBox.Text = IsCloudActive ? _cloudFilter : _viewModel.Query;
            UpdateToolbarForActiveTab();
            if (!IsCloudActive)
            {
                RefreshUi();
                return;
            }
            // Without a session the tab only shows a warning, using the service's last login error
            // or a restart hint, and no listing is requested.
            if (!_cloudDriveService.HasSession)
            {
                SetCloudStatus("云盘未连接：" + (_cloudDriveService.LastLoginError ?? "请重新启动工具箱并登录"), StatusKind.Warning);
                RefreshCloudGrid();
                RefreshUi();
                return;
            }
            // A folder is fetched only the first time it is shown. Later switches redraw the
            // cached items.
            if (!_cloudLoaded) await LoadCloudFolderAsync(false);
            else
            {
                RefreshCloudGrid();
                RefreshUi();
            }
        }

        private void UpdateToolbarForActiveTab()
        {
            bool cloud = IsCloudActive;
            _deployButton.Visible = !cloud;
            _contextMenuButton.Visible = !cloud;
            _cloudBackButton.Visible = cloud;
            _cloudRootButton.Visible = cloud;
            _refreshButton.Text = cloud ? "刷新目录" : "刷新清单";
            _openFolderButton.Text = cloud ? "打开 D 盘" : "下载目录";
            // The back and root buttons need the cloud tab, no load in progress, and at least one
            // folder below root on the stack.
            _cloudBackButton.Enabled = cloud && !_cloudLoading && _cloudFolders.Count > 1;
            _cloudRootButton.Enabled = cloud && !_cloudLoading && _cloudFolders.Count > 1;
        }

        private async Task LoadCloudFolderAsync(bool forceRefresh)
        {
            // A load already in progress makes this call a no-op, so rapid refresh clicks or
            // navigation do not stack requests.
            if (_cloudLoading) return;
            if (!_cloudDriveService.HasSession)
            {
                SetCloudStatus("云盘未连接：" + (_cloudDriveService.LastLoginError ?? "请重新启动工具箱并登录"), StatusKind.Warning);
                RefreshCloudGrid();
                RefreshUi();
                return;
            }

            // Cancels and disposes any earlier source before a new one replaces it.
            if (_cloudLoadCts != null)
            {
                _cloudLoadCts.Cancel();
                _cloudLoadCts.Dispose();
            }
            CancellationTokenSource loadCts = new CancellationTokenSource();
            _cloudLoadCts = loadCts;
            _cloudLoading = true;
            SetCloudStatus("正在读取 123 云盘目录…", StatusKind.Busy);
            UpdateToolbarForActiveTab();
            RefreshUi();
            try
            {
                // Lists the folder on top of the navigation stack. ConfigureAwait(true) keeps the
                // continuation on the UI thread, which the grid updates below require.
                CloudFolderLocation folder = _cloudFolders[_cloudFolders.Count - 1];
                List<CloudFile> files = await _cloudDriveService.ListAsync(folder.Id, loadCts.Token).ConfigureAwait(true);
                // Sorts folders before files, then by name ignoring case in the current culture.
                // For a folder on the left and a file on the right, false.CompareTo(true) returns
                // -1, so the folder comes first.
                files.Sort(delegate(CloudFile left, CloudFile right)
                {
                    int byType = right.IsFolder.CompareTo(left.IsFolder);
                    if (byType != 0) return byType;
                    return string.Compare(left.Filename, right.Filename, StringComparison.CurrentCultureIgnoreCase);
                });
                _cloudItems.Clear();
                for (int i = 0; i < files.Count; i++)
                {
                    CloudFileViewModel item = new CloudFileViewModel(files[i], i + 1);
                    string local;
                    // Restores row state from this session. A completed download whose local file
                    // still exists shows as 100% complete; a missing file drops its map entry.
                    // Otherwise a file whose id is still queued shows as queued.
                    if (!string.IsNullOrEmpty(item.FileId) && _cloudCompletedFiles.TryGetValue(item.FileId, out local))
                    {
                        if (File.Exists(local))
                        {
                            item.State = DownloadState.Completed;
                            item.Progress = 100;
                            item.DownloadedFilePath = local;
                        }
                        else
                        {
                            _cloudCompletedFiles.Remove(item.FileId);
                        }
                    }
                    else if (!string.IsNullOrEmpty(item.FileId) && _cloudQueuedFileIds.Contains(item.FileId))
                    {
                        item.State = DownloadState.Queued;
                        item.Progress = 0;
                    }
                    _cloudItems.Add(item);
                }
                _cloudLoaded = true;
                _cloudLastRefreshUtc = DateTime.UtcNow;
                SetCloudStatus(string.Format(CultureInfo.InvariantCulture, "云盘目录已加载，共 {0} 项", files.Count), StatusKind.Success);
                RefreshCloudGrid();
            }
            catch (OperationCanceledException)
            {
                SetCloudStatus("已取消读取云盘目录", StatusKind.Neutral);
            }
            catch (Exception ex)
            {
                SetCloudStatus(ex.Message, StatusKind.Danger);
                LogService.Error("读取 123 云盘目录失败", ex);
                // If the error message contains the re-login text, the session is cleared, so
                // HasSession becomes false and later calls show the not-connected warning instead
                // of retrying.
                if (ex.Message.IndexOf("重新登录", StringComparison.Ordinal) >= 0) _cloudDriveService.ClearSession();
            }
            finally
            {
                _cloudLoading = false;
                // Clears the field only if it still points at this load's source. This source is
                // always disposed here.
                if (ReferenceEquals(_cloudLoadCts, loadCts)) _cloudLoadCts = null;
                loadCts.Dispose();
                // The form may have closed while the listing was awaited; updates are skipped once
                // it is disposed.
                if (!IsDisposed)
                {
                    UpdateToolbarForActiveTab();
                    RefreshUi();
                }
            }
        }

        /// <summary>
        /// Rebuilds every cloud row from _cloudItems. Items failing the case-insensitive name
        /// filter are skipped, and the rest are renumbered in display order. With the filter "a"
        /// matching only the 2nd and 5th items, those rows show 1 and 2. The previous selection is
        /// restored by FileId.
        /// </summary>
        private void RefreshCloudGrid()
        {
            if (_cloudGrid == null || _cloudGrid.IsDisposed) return;
            string selectedFileId = null;
            CloudFileViewModel current = GetSelectedCloudItem();
            if (current != null) selectedFileId = current.FileId;
            _cloudGrid.Rows.Clear();
            int displayIndex = 1;
            foreach (CloudFileViewModel item in _cloudItems)
            {
                if (!string.IsNullOrEmpty(_cloudFilter) && (item.Name ?? string.Empty).IndexOf(_cloudFilter, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    continue;
                }
                item.Index = displayIndex++;
                int row = _cloudGrid.Rows.Add(item.Index, item.Name, item.TypeText, item.SizeText, item.ModifiedText, item.StateText, item.ProgressText);
                _cloudGrid.Rows[row].Tag = item;
                // A completed row's status cell is blue, marking it as a click target that opens
                // the file.
                if (item.State == DownloadState.Completed) _cloudGrid.Rows[row].Cells[5].Style.ForeColor = Color.FromArgb(37, 99, 235);
                if (item.IsFolder) _cloudGrid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);
                if (!string.IsNullOrEmpty(selectedFileId) && string.Equals(item.FileId, selectedFileId, StringComparison.Ordinal))
                    _cloudGrid.Rows[row].Selected = true;
            }
            string path = "123 云盘";
            for (int i = 1; i < _cloudFolders.Count; i++) path += " / " + _cloudFolders[i].Name;
            if (_cloudPathLabel != null) _cloudPathLabel.Text = path;
            // Shows the visible row count and, when the queue is not empty, its length.
            if (_cloudCountHint != null)
                _cloudCountHint.Text = (displayIndex - 1) + " 个项目" + (_cloudTaskQueue.Count > 0 ? " · 队列 " + _cloudTaskQueue.Count : string.Empty) + " · 双击文件夹进入，双击文件下载";
        }

        /// <summary>
        /// Updates only status and progress cells, and writes a cell only when its value changed,
        /// so the 500 ms refresh avoids rebuilding rows or resetting selection. It does nothing
        /// while the tool tab is selected.
        /// </summary>
        private void RefreshCloudGridProgressCells()
        {
            if (_cloudGrid == null || _cloudGrid.IsDisposed || !IsCloudActive) return;
            foreach (DataGridViewRow row in _cloudGrid.Rows)
            {
                CloudFileViewModel item = row.Tag as CloudFileViewModel;
                if (item == null || row.Cells.Count < 7) continue;
                object stateValue = item.StateText;
                if (!Equals(row.Cells[5].Value, stateValue))
                {
                    row.Cells[5].Value = stateValue;
                    // Turns the status text blue once completed, and resets it to the grid's
                    // default color otherwise, so a row that drops out of Completed loses the
                    // highlight.
                    row.Cells[5].Style.ForeColor = item.State == DownloadState.Completed ? Color.FromArgb(37, 99, 235) : _cloudGrid.DefaultCellStyle.ForeColor;
                }
                object progressValue = item.ProgressText;
                if (!Equals(row.Cells[6].Value, progressValue)) row.Cells[6].Value = progressValue;
            }
        }

        private void OnCloudGridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _cloudGrid.Rows.Count)
                return;
            _cloudGrid.ClearSelection();
            _cloudGrid.Rows[e.RowIndex].Selected = true;
            // ColumnIndex is -1 when the click is outside any cell column; the current cell is
            // then left unchanged.
            if (e.ColumnIndex >= 0)
                _cloudGrid.CurrentCell = _cloudGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }

        /// <summary>
        /// Double-click opens a folder, opens a finished file, or starts a download of any other
        /// file.
        /// </summary>
        private async Task HandleCloudDoubleClickAsync()
        {
            CloudFileViewModel item = GetSelectedCloudItem();
            if (item == null) return;
            if (item.IsFolder) await NavigateCloudFolderAsync(item);
            else if (item.State == DownloadState.Completed) OpenCompletedCloudFile(item);
            else await StartCloudDownloadAsync(item);
        }

        private async Task QueueSelectedCloudFileAsync()
        {
            CloudFileViewModel item = GetSelectedCloudItem();
            // Folders, completed files and items without an id cannot be queued.
            if (item == null || item.IsFolder || item.State == DownloadState.Completed) return;
            if (string.IsNullOrEmpty(item.FileId)) return;
            if (string.Equals(item.FileId, _activeCloudFileId, StringComparison.Ordinal))
            {
                ShowNotification(new UiNotification("任务队列", "当前文件正在下载，不能重复加入队列。", StatusKind.Warning, 3000));
                return;
            }
            if (_cloudQueuedFileIds.Contains(item.FileId))
            {
                ShowNotification(new UiNotification("任务队列", "该文件已经在队列中。", StatusKind.Warning, 2600));
                return;
            }

            // The item is marked queued and added to both the queue and the id set together,
            // keeping the two in step.
            item.State = DownloadState.Queued;
            item.Progress = 0;
            _cloudTaskQueue.Enqueue(item);
            _cloudQueuedFileIds.Add(item.FileId);
            RefreshCloudGrid();
            ShowNotification(new UiNotification("已加入任务队列", item.Name + " · 当前队列 " + _cloudTaskQueue.Count + " 个任务", StatusKind.Success, 3500));
            SetCloudStatus("已加入任务队列：" + item.Name + "（" + _cloudTaskQueue.Count + " 个待下载）", StatusKind.Busy);
            RefreshUi();

            // The queue is drained right away only when nothing is downloading. Otherwise the
            // running cloud download's finally in StartCloudDownloadAsync, or RunActionAsync after
            // a tool download or deploy, drains it when it ends.
            if (!_viewModel.IsTaskActive) await ProcessCloudQueueAsync();
        }

        /// <summary>
        /// Rebuilds the queue without the selected file while keeping the order of the rest. From
        /// A, B, C, removing B leaves A, C. The removed item goes back to Idle at 0%.
        /// </summary>
        private void RemoveSelectedCloudFileFromQueue()
        {
            CloudFileViewModel item = GetSelectedCloudItem();
            if (item == null || string.IsNullOrEmpty(item.FileId) || !_cloudQueuedFileIds.Contains(item.FileId)) return;
            List<CloudFileViewModel> remaining = new List<CloudFileViewModel>();
            while (_cloudTaskQueue.Count > 0)
            {
                CloudFileViewModel queued = _cloudTaskQueue.Dequeue();
                if (string.Equals(queued.FileId, item.FileId, StringComparison.Ordinal))
                {
                    queued.State = DownloadState.Idle;
                    queued.Progress = 0;
                }
                else
                {
                    remaining.Add(queued);
                }
            }
            for (int i = 0; i < remaining.Count; i++) _cloudTaskQueue.Enqueue(remaining[i]);
            _cloudQueuedFileIds.Remove(item.FileId);
            RefreshCloudGrid();
            SetCloudStatus("已从任务队列移除：" + item.Name, StatusKind.Neutral);
            ShowNotification(new UiNotification("任务队列", item.Name + " 已移出队列。", StatusKind.Neutral, 2600));
            RefreshUi();
        }

        /// <summary>
        /// Dequeues and downloads items one at a time until the queue is empty or the form is
        /// disposed. Each id leaves the set when dequeued, so the same file can be queued again
        /// later. Items that completed while waiting are skipped. The downloads run with fromQueue
        /// set, so they do not start a nested drain.
        /// </summary>
        private async Task ProcessCloudQueueAsync()
        {
            if (_cloudQueueProcessing) return;
            _cloudQueueProcessing = true;
            try
            {
                while (_cloudTaskQueue.Count > 0 && !IsDisposed)
                {
                    CloudFileViewModel item = _cloudTaskQueue.Dequeue();
                    _cloudQueuedFileIds.Remove(item.FileId);
                    RefreshUi();
                    if (item.State == DownloadState.Completed) continue;
                    SetCloudStatus("队列任务开始下载：" + item.Name, StatusKind.Busy);
                    await StartCloudDownloadAsync(item, true);
                }
            }
            finally
            {
                _cloudQueueProcessing = false;
                if (!IsDisposed)
                {
                    // The "all finished" status is set only when the queue actually emptied, not
                    // when the loop stopped because the form was disposed.
                    if (_cloudTaskQueue.Count == 0)
                        SetCloudStatus("任务队列已全部完成", StatusKind.Success);
                    RefreshCloudGrid();
                    RefreshUi();
                }
            }
        }

        private async Task DownloadSelectedCloudFileAsync()
        {
            CloudFileViewModel item = GetSelectedCloudItem();
            if (item == null || item.IsFolder) return;
            await StartCloudDownloadAsync(item);
        }

        private CloudFileViewModel GetSelectedCloudItem()
        {
            if (_cloudGrid == null || _cloudGrid.SelectedRows.Count == 0) return null;
            return _cloudGrid.SelectedRows[0].Tag as CloudFileViewModel;
        }

        /// <summary>
        /// Downloads one cloud file through the view model, in three steps: resolve its download
        /// URL from the numeric FileId, pick the target directory, then hand over to
        /// DownloadCloudAsync. The outcome is read from the item's state afterwards. A non-numeric
        /// id throws from long.Parse, which the catch block reports as a failure.
        /// </summary>
        private async Task StartCloudDownloadAsync(CloudFileViewModel item, bool fromQueue = false)
        {
            if (item == null || item.IsFolder) return;
            // Only one download runs at a time. A busy view model leads to an information box and
            // no change.
            if (_viewModel.IsTaskActive)
            {
                MessageBox.Show(this, "当前已有下载任务，请等待完成或取消后再试。", "123 云盘下载", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Recorded before any await, so the context menu and queue checks see this file as in
            // progress right away.
            _activeCloudFileId = item.FileId;
            item.ResetForDownload();
            RefreshCloudGridProgressCells();
            SetCloudStatus("正在获取云盘下载地址：" + item.Name, StatusKind.Busy);
            RefreshUi();
            try
            {
                // CancellationToken.None means the URL lookup is not tied to any cancellation;
                // only the later transfer depends on the view model.
                CloudDownloadInfo info = await _cloudDriveService.GetDownloadInfoAsync(long.Parse(item.FileId, CultureInfo.InvariantCulture), CancellationToken.None).ConfigureAwait(true);
                string targetDirectory = GetCloudDestinationDirectory();
                SetCloudStatus("正在下载：" + item.Name, StatusKind.Busy);
                RefreshUi();
                await _viewModel.DownloadCloudAsync(item, info.DownloadUrl, info.FileName, targetDirectory).ConfigureAwait(true);
                if (item.State == DownloadState.Completed)
                {
                    // Remembers the local path so the file stays completed after leaving and
                    // re-entering the folder.
                    if (!string.IsNullOrEmpty(item.DownloadedFilePath)) _cloudCompletedFiles[item.FileId] = item.DownloadedFilePath;
                    SetCloudStatus(item.Name + " 下载完成，可点击状态“打开”", StatusKind.Success);
                    RefreshCloudGrid();
                }
                else if (item.State == DownloadState.Canceled)
                {
                    SetCloudStatus("已取消云盘下载", StatusKind.Neutral);
                }
                else
                {
                    SetCloudStatus("云盘下载失败：" + item.Name, StatusKind.Danger);
                }
            }
            catch (Exception ex)
            {
                item.State = DownloadState.Failed;
                SetCloudStatus("云盘下载失败：" + ex.Message, StatusKind.Danger);
                LogService.Error("云盘下载失败：" + item.Name, ex);
                MessageBox.Show(this, ex.Message, "123 云盘下载", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Clears the active id only if no other download has replaced it.
                if (string.Equals(_activeCloudFileId, item.FileId, StringComparison.Ordinal)) _activeCloudFileId = null;
                RefreshCloudGridProgressCells();
                RefreshUi();
                // A direct download drains any queue left behind when it finishes. Queue-driven
                // downloads skip this because ProcessCloudQueueAsync is already looping.
                if (!fromQueue && _cloudTaskQueue.Count > 0) await ProcessCloudQueueAsync();
            }
        }

        /// <summary>
        /// Opens the finished file when it still exists, and warns if the shell cannot open it. If
        /// the file was moved or deleted, the row and the completed map are reset so the file can
        /// be downloaded again.
        /// </summary>
        private void OpenCompletedCloudFile(CloudFileViewModel item)
        {
            if (item == null || item.IsFolder || item.State != DownloadState.Completed) return;
            if (!string.IsNullOrEmpty(item.DownloadedFilePath) && File.Exists(item.DownloadedFilePath))
            {
                if (!ShellService.OpenFile(item.DownloadedFilePath))
                    MessageBox.Show(this, "无法打开文件，请检查文件是否被占用或系统没有关联程序。", "打开文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _cloudCompletedFiles.Remove(item.FileId);
            item.DownloadedFilePath = null;
            item.State = DownloadState.Idle;
            item.Progress = 0;
            RefreshCloudGrid();
            RefreshUi();
            MessageBox.Show(this, "下载文件已被移动或删除，状态已恢复为可下载。", "文件不存在", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async Task NavigateCloudFolderAsync(CloudFileViewModel folder)
        {
            if (folder == null || _cloudLoading) return;
            long id;
            // A folder id that does not parse as a number is ignored, and no navigation happens.
            if (!long.TryParse(folder.FileId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return;
            _cloudFolders.Add(new CloudFolderLocation(id, folder.Name));
            _cloudLoaded = false;
            // Clearing the search box raises TextChanged, which resets the cloud filter before the
            // new folder loads, so the filter does not carry over.
            if (_searchBox != null && !string.IsNullOrEmpty(_searchBox.Text)) _searchBox.Text = string.Empty;
            await LoadCloudFolderAsync(false);
        }

        private async Task GoCloudUpAsync()
        {
            if (_cloudFolders.Count <= 1 || _cloudLoading) return;
            _cloudFolders.RemoveAt(_cloudFolders.Count - 1);
            _cloudLoaded = false;
            await LoadCloudFolderAsync(false);
        }

        private async Task GoCloudRootAsync()
        {
            if (_cloudFolders.Count <= 1 || _cloudLoading) return;
            // Keeps only entry 0. With four entries on the stack, the three above root are
            // removed.
            _cloudFolders.RemoveRange(1, _cloudFolders.Count - 1);
            _cloudLoaded = false;
            await LoadCloudFolderAsync(false);
        }

        /// <summary>
        /// Chooses the D: root when it exists and a probe file with a random name can be written
        /// and deleted there. Any failure, such as access denied, is logged as a warning and the
        /// default download directory is returned. This is checked again on each call.
        /// </summary>
        private string GetCloudDestinationDirectory()
        {
            try
            {
                if (Directory.Exists(@"D:\"))
                {
                    string tempPath = Path.Combine(@"D:\", ".valnetor_write_test_" + Guid.NewGuid().ToString("N"));
                    File.WriteAllText(tempPath, "ok");
                    File.Delete(tempPath);
                    return @"D:\";
                }
            }
            catch (Exception ex)
            {
                LogService.Warn("D 盘不可写，云盘下载改用临时目录：" + ex.Message);
            }
            return AppPaths.DefaultDownloadDirectory;
        }

        /// <summary>
        /// Only stores the text and kind. They appear in the status label on the next RefreshUi, so
        /// callers follow it with RefreshUi when the change must show at once.
        /// </summary>
        private void SetCloudStatus(string text, StatusKind kind)
        {
            _cloudStatusText = text ?? string.Empty;
            _cloudStatusKind = kind;
        }

        private async Task ConfirmDeployAsync()
        {
            string message = string.Format(CultureInfo.InvariantCulture, "当前工具列表中有 {0} 个工具标记为“首次部署”。\n\n程序会按列表顺序逐个下载并运行这些工具，不再读取 setup.txt。\n确定开始吗？", _viewModel.FirstDeployCount);
            // Anything other than OK cancels the deploy.
            if (MessageBox.Show(this, message, "首次部署", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            await RunActionAsync(delegate { return _viewModel.DeployAsync(); });
        }

        private async Task DownloadSelectedAsync()
        {
            DownloadItemViewModel item = GetSelectedItem();
            if (item == null) return;
            await RunActionAsync(delegate { return _viewModel.DownloadAsync(item); });
        }

        private void CopySelectedLink()
        {
            DownloadItemViewModel item = GetSelectedItem();
            if (item != null) _viewModel.CopyLink(item);
        }

        private DownloadItemViewModel GetSelectedItem()
        {
            if (_grid == null || _grid.SelectedRows.Count == 0) return null;
            return _grid.SelectedRows[0].Tag as DownloadItemViewModel;
        }

        /// <summary>
        /// Shared wrapper for tool-tab actions. Exceptions are logged and shown instead of
        /// propagating. Afterwards all grids are refreshed, and any waiting cloud queue starts.
        /// </summary>
        private async Task RunActionAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                LogService.Error("操作失败", ex);
                MessageBox.Show(this, ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                RefreshUi();
                RefreshGrid();
                RefreshCloudGrid();
                // Cloud files queued while a tool download or a deploy ran start when it ends.
                if (!_viewModel.IsTaskActive && _cloudTaskQueue.Count > 0) await ProcessCloudQueueAsync();
            }
        }

        private void RefreshGrid()
        {
            if (_grid == null || _grid.IsDisposed) return;
            string selectedName = null;
            DownloadItemViewModel selected = GetSelectedItem();
            if (selected != null) selectedName = selected.Name;
            _grid.Rows.Clear();
            foreach (DownloadItemViewModel item in _viewModel.VisibleItems)
            {
                // The second column shows the category when present and falls back to the version
                // text.
                string category = !string.IsNullOrEmpty(item.CategoryText) ? item.CategoryText : item.VersionText;
                int row = _grid.Rows.Add(item.Index, item.Name, category ?? string.Empty, item.SizeText, item.FirstDeploy ? "首次部署" : string.Empty, item.StateText, item.Progress.ToString("0", CultureInfo.InvariantCulture) + "%");
                _grid.Rows[row].Tag = item;
                if (item.FirstDeploy) _grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 237);
                // The selection is restored by matching name, since every row is recreated.
                if (!string.IsNullOrEmpty(selectedName) && string.Equals(item.Name, selectedName, StringComparison.Ordinal)) _grid.Rows[row].Selected = true;
            }
            _countLabel.Text = _viewModel.CountText;
        }

        private void RefreshGridProgressCells()
        {
            if (_grid == null || _grid.IsDisposed) return;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                DownloadItemViewModel item = row.Tag as DownloadItemViewModel;
                if (item == null || row.Cells.Count < 7) continue;
                object stateValue = item.StateText;
                object progressValue = item.Progress.ToString("0", CultureInfo.InvariantCulture) + "%";
                if (!Equals(row.Cells[5].Value, stateValue)) row.Cells[5].Value = stateValue;
                if (!Equals(row.Cells[6].Value, progressValue)) row.Cells[6].Value = progressValue;
            }
        }

        /// <summary>
        /// Redraws all status text and button states; the timer calls it every 500 ms. The status
        /// label shows, in order of priority, an unexpired toast, then the cloud status on the
        /// cloud tab, then the view model status.
        /// </summary>
        private void RefreshUi()
        {
            if (IsDisposed || _viewModel == null) return;
            bool toastActive = _toast != null && DateTime.UtcNow < _toastUntilUtc;
            bool cloudActive = IsCloudActive;
            _statusLabel.Text = toastActive ? _toast.Title + "：" + _toast.Message : (cloudActive ? _cloudStatusText : _viewModel.StatusText);
            _statusLabel.ForeColor = GetStatusColor(toastActive ? _toast.Kind : (cloudActive ? _cloudStatusKind : _viewModel.StatusKind));
            if (cloudActive)
            {
                _countLabel.Text = _cloudLoading ? "正在读取网盘目录…" : "网盘项目 " + _cloudGrid.Rows.Count + " 个" + (_cloudTaskQueue.Count > 0 ? " · 队列 " + _cloudTaskQueue.Count : string.Empty);
                // Relative time since the last successful cloud load, or the not-synced text while
                // it is still the default value.
                _lastRefreshLabel.Text = _cloudLastRefreshUtc == default(DateTime) ? "尚未同步" : Format.Relative(_cloudLastRefreshUtc) + "同步";
                _contextMenuLabel.Text = _cloudDriveService.HasSession ? "123 云盘：已连接" : "123 云盘：未登录";
            }
            else
            {
                _countLabel.Text = _viewModel.CountText;
                _lastRefreshLabel.Text = _viewModel.LastRefreshText;
                _contextMenuLabel.Text = _viewModel.IsContextMenuInstalled ? "右键菜单：已安装" : "右键菜单：未安装";
            }
            _versionLabel.Text = _viewModel.VersionText;
            _taskTitle.Text = _viewModel.TaskTitle;
            _taskSubtitle.Text = _viewModel.TaskSubtitle;
            _taskDetail.Text = string.Format(CultureInfo.InvariantCulture, "{0}   {1}   {2}", _viewModel.SpeedText, _viewModel.EtaText, _viewModel.SizeText);
            _deployText.Text = _viewModel.DeployText ?? string.Empty;
            // Rounds and clamps the percentage to the progress bar's 0–100 range: 99.6 becomes
            // 100, -3 becomes 0 and 150.2 becomes 100.
            _progress.Value = Math.Max(0, Math.Min(100, (int)Math.Round(_viewModel.CurrentPercent)));
            RefreshGridProgressCells();
            RefreshCloudGridProgressCells();
            _cancelButton.Enabled = _viewModel.CanCancel;
            _revealButton.Enabled = _viewModel.HasCompletedTask;
            if (cloudActive)
            {
                _refreshButton.Enabled = !_cloudLoading;
                _deployButton.Enabled = false;
                _cloudBackButton.Enabled = !_cloudLoading && _cloudFolders.Count > 1;
                _cloudRootButton.Enabled = !_cloudLoading && _cloudFolders.Count > 1;
                _statusLabel.ToolTipText = _cloudStatusKind == StatusKind.Danger ? _cloudStatusText : string.Empty;
            }
            else
            {
                _refreshButton.Enabled = !_viewModel.IsLoading;
                _deployButton.Enabled = !_viewModel.IsDeploying && !_viewModel.IsTaskActive && !_viewModel.IsLoading && _viewModel.FirstDeployCount > 0;
                _deployButton.Text = _viewModel.DeployButtonText;
                _statusLabel.ToolTipText = _viewModel.HasError ? _viewModel.ErrorText : string.Empty;
            }

            // The recent list is rebuilt on every refresh. The previous selection is kept by
            // finding the same formatted line again, and BeginUpdate and EndUpdate keep it from
            // flickering.
            object selection = _recentList.SelectedItem;
            _recentList.BeginUpdate();
            try
            {
                _recentList.Items.Clear();
                foreach (RecentDownload recent in _viewModel.Recent)
                {
                    string line = string.Format(CultureInfo.InvariantCulture, "{0}  {1}  {2}", recent.Name, Format.Bytes(recent.SizeBytes), recent.CompletedUtc.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture));
                    _recentList.Items.Add(line);
                }
                if (selection != null)
                {
                    int idx = _recentList.Items.IndexOf(selection);
                    if (idx >= 0) _recentList.SelectedIndex = idx;
                }
            }
            finally
            {
                _recentList.EndUpdate();
            }
        }

        private void ShowNotification(UiNotification notification)
        {
            if (notification == null) return;
            _toast = notification;
            // With a DurationMs of 3000, the toast shows until three seconds from now; the 500 ms
            // timer then restores the normal status within half a second.
            _toastUntilUtc = DateTime.UtcNow.AddMilliseconds(notification.DurationMs);
            RefreshUi();
        }

        private void ShowErrorDetails(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            MessageBox.Show(this, message, "错误详情", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static Color GetStatusColor(StatusKind kind)
        {
            // Neutral, and any kind not listed, maps to the default gray-blue.
            switch (kind)
            {
                case StatusKind.Success: return Color.FromArgb(14, 138, 84);
                case StatusKind.Warning: return Color.FromArgb(169, 101, 0);
                case StatusKind.Danger: return Color.FromArgb(192, 57, 43);
                case StatusKind.Busy: return Color.FromArgb(36, 104, 216);
                default: return Color.FromArgb(76, 92, 120);
            }
        }

        /// <summary>
        /// Runs the action at once on the UI thread, or posts it with BeginInvoke from other
        /// threads. Exceptions from posting, such as when the handle is gone, are swallowed, and
        /// the action is then dropped.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (action == null || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Brings the window forward from any thread by re-entering itself on the UI thread. A
        /// minimized window is restored first.
        /// </summary>
        public void ActivateFromExternal()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(ActivateFromExternal)); } catch { }
                return;
            }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Sizes the client area to 80% of the primary working area, capped at 1060×700 and raised
        /// to at least 880×560, then centers the window. On a 1920×1040 area this gives 1060×700
        /// with a 690 px splitter. On a 1024×728 area it gives 880×582 with the splitter raised to
        /// 600.
        /// </summary>
        private void ApplyAdaptiveSize()
        {
            Rectangle working = Screen.PrimaryScreen.WorkingArea;
            int width = Math.Min(1060, (int)(working.Width * 0.80));
            int height = Math.Min(700, (int)(working.Height * 0.80));
            width = Math.Max(880, width);
            height = Math.Max(560, height);
            ClientSize = new Size(width, height);
            MinimumSize = new Size(Math.Min(960, width), Math.Min(600, height));
            Left = working.Left + (working.Width - Width) / 2;
            Top = working.Top + (working.Height - Height) / 2;
            if (_split != null)
            {
                _split.SplitterDistance = Math.Max(600, width - 370);
            }
            LogService.Info(string.Format(CultureInfo.InvariantCulture, "窗口尺寸 {0}×{1}（工作区 {2}×{3}）", width, height, working.Width, working.Height));
        }

        /// <summary>
        /// Leaves about 370 px for the right column, but never sets the splitter below 600 px, and
        /// only when at least 240 px would remain. A 1000 px split gives 630. An 800 px split
        /// computes 600, which fails the 560 limit, so the splitter stays. Widths of 650 or less
        /// are skipped.
        /// </summary>
        private void OnFormResized(object sender, EventArgs e)
        {
            if (_split != null && _split.ClientSize.Width > 650)
            {
                int ideal = Math.Max(600, _split.ClientSize.Width - 370);
                if (ideal < _split.ClientSize.Width - 240) _split.SplitterDistance = ideal;
            }
        }

        private void CheckIdleTimeout()
        {
            if (IsDisposed) return;
            // Running downloads, deploys, cloud loads or a non-empty queue count as activity, so
            // the idle period restarts when they end.
            if (_viewModel != null && (_viewModel.IsTaskActive || _viewModel.IsDeploying))
            {
                AppActivityMonitor.Shared.MarkActive();
                return;
            }
            if (_cloudLoading || _cloudQueueProcessing || _cloudTaskQueue.Count > 0)
            {
                AppActivityMonitor.Shared.MarkActive();
                return;
            }
            if (!AppActivityMonitor.Shared.IsExpired) return;
            // The timer is stopped before closing so that no further tick runs while the form
            // closes.
            _idleTimer.Stop();
            LogService.Info("工具箱空闲 " + AppActivityMonitor.Shared.IdleTimeout.TotalMinutes.ToString("0.##", CultureInfo.InvariantCulture) + " 分钟，自动退出。");
            Close();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            _uiTimer.Stop();
            _uiTimer.Dispose();
            _idleTimer.Stop();
            _idleTimer.Dispose();
            // Cancels an in-flight folder listing. Its finally block skips UI updates once the
            // form is disposed.
            if (_cloudLoadCts != null) _cloudLoadCts.Cancel();
            _viewModel.Dispose();
        }

        /// <summary>
        /// Sets the non-public DoubleBuffered property through reflection to cut grid flicker. If
        /// the property cannot be set, the control keeps its normal drawing.
        /// </summary>
        private static void EnableDoubleBuffer(Control control)
        {
            try
            {
                typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(control, true, null);
            }
            catch { }
        }

        /// <summary>
        /// One step of the cloud navigation stack: the folder id passed to the listing call, and
        /// the name shown in the path label.
        /// </summary>
        private sealed class CloudFolderLocation
        {
            public CloudFolderLocation(long id, string name) { Id = id; Name = name; }
            public long Id { get; private set; }
            public string Name { get; private set; }
        }
    }
}
