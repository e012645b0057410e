/*
 * Tests the main window's cloud drive tab against a BackendStub that serves a temporary folder.
 * Each test writes files and folders into that folder with Put and either logs a CloudDriveService
 * in or leaves it logged out. It then opens the MainForm on tab 1 through Ui.WithMainForm and
 * clicks, double-clicks or uses the row menu while it waits on the path label, the grid rows and
 * the state column. The tests cover listing order, breadcrumb navigation, per-tab search text,
 * downloads that land under a free name, the download queue and an expired session. Every file a
 * test downloads carries a random tag, so Dispose can delete just those files from the shared
 * default download folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Services;
using ElsaNex.Views;
using Xunit;
using static ElsaNex.Tests.Ui;

namespace ElsaNex.Tests
{
    public sealed class CloudTabTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own backend on a free port with its own folders; Dispose
        /// stops it and deletes them.
        /// </summary>
        private readonly Backend _backend = new Backend();
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Eight hex characters of a new GUID, put into downloaded file names so cleanup matches
        /// only this test's files.
        /// </summary>
        private readonly string _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Titles of every dialog the helper timer answered, so a test can check that a dialog was
        /// shown.
        /// </summary>
        private readonly List<string> _dialogs = new List<string>();

        public CloudTabTests()
        {
            // The activity monitor is shared by every form; a long idle timeout keeps the main
            // window from closing itself during a slow test, and MarkActive restarts the clock.
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromMinutes(10);
            AppActivityMonitor.Shared.MarkActive();
        }

        public void Dispose()
        {
            _http.Dispose();
            _backend.Dispose();
            // Cloud downloads go to the program's default folder rather than the backend's, so
            // only files with this test's tag are removed there.
            if (!Directory.Exists(AppPaths.DefaultDownloadDirectory)) return;
            foreach (string file in Directory.GetFiles(AppPaths.DefaultDownloadDirectory, "*" + _tag + "*")) File.Delete(file);
        }

        [Fact]
        public void Listing_OpeningTheTab_ListsTheRootFoldersFirst()
        {
            // The expected order puts folders before files, each sorted without regard to case: c
            // and z-folder, then A.txt before b.txt.
            Put("b.txt", "b");
            Put("A.txt", "a");
            Put("z-folder/");
            Put("c/");
            OnCloudTab(Connected(), (form, grid) => At(form, grid, "123 云盘", "c", "z-folder", "A.txt", "b.txt"));
        }

        /// <summary>Never logged in, then a refused password: the tab tells why.</summary>
        [Fact]
        public void Listing_WithoutSession_SaysWhy()
        {
            Put("a.txt", "a");
            // This service has never logged in, so the tab reports the drive as not connected and
            // shows no rows.
            CloudDriveService cloud = new CloudDriveService(_backend.Settings(), _http);
            OnCloudTab(cloud, (form, grid) =>
            {
                Until(() => Strip(form).Contains("云盘未连接"));
                Assert.Empty(Names(grid));
                // A refused password leaves a non-empty LastLoginError, which the next refresh
                // must append to the status text.
                Assert.False(cloud.LoginAsync("wrong", CancellationToken.None).Result);
                Assert.False(string.IsNullOrEmpty(cloud.LastLoginError));
                Click(form, "刷新目录");
                Until(() => Strip(form).Contains("云盘未连接：" + cloud.LastLoginError));
            });
        }

        [Fact]
        public void Folders_EnterUpRootAndRefresh_FollowTheBreadcrumb()
        {
            // Put creates parent folders, so 文档 and 文档/sub exist without separate folder entries.
            Put("文档/sub/x.txt", "x");
            Put("文档/y.txt", "y");
            Put("z.txt", "z");
            OnCloudTab(Connected(), (form, grid) =>
            {
                // Each level down adds " / " and the folder name to the path label; going up or
                // back to root must restore both the label and the rows.
                At(form, grid, "123 云盘", "文档", "z.txt");
                DoubleClick(grid, "文档");
                At(form, grid, "123 云盘 / 文档", "sub", "y.txt");
                DoubleClick(grid, "sub");
                At(form, grid, "123 云盘 / 文档 / sub", "x.txt");
                Click(form, "返回上级");
                At(form, grid, "123 云盘 / 文档", "sub", "y.txt");
                DoubleClick(grid, "sub");
                At(form, grid, "123 云盘 / 文档 / sub", "x.txt");
                Click(form, "根目录");
                At(form, grid, "123 云盘", "文档", "z.txt");
                // A file added after the listing shows only after an explicit refresh, sorted
                // among the root's files.
                Put("new.txt", "n");
                Click(form, "刷新目录");
                At(form, grid, "123 云盘", "文档", "new.txt", "z.txt");
            });
        }

        [Fact]
        public void Search_FiltersTheCloudList_EachTabKeepsItsOwnText()
        {
            Put("alpha.txt", "a");
            Put("beta.txt", "b");
            OnCloudTab(Connected(), (form, grid) =>
            {
                TextBox search = Ui.Find<TextBox>(form);
                TabControl tabs = Ui.Find<TabControl>(form);
                At(form, grid, "123 云盘", "alpha.txt", "beta.txt");
                // Matching ignores case, so ALP keeps alpha.txt.
                search.Text = "ALP";
                Assert.Equal(new[] { "alpha.txt" }, Names(grid));
                // The tools tab has its own search text, empty at first; switching back restores
                // the cloud text and the list is still filtered by it.
                tabs.SelectedIndex = 0;
                Assert.Equal(string.Empty, search.Text);
                search.Text = "tool";
                tabs.SelectedIndex = 1;
                Assert.Equal("ALP", search.Text);
                At(form, grid, "123 云盘", "alpha.txt");
                tabs.SelectedIndex = 0;
                Assert.Equal("tool", search.Text);
            });
        }

        /// <summary>
        /// A free name; the done row's state cell opens its file even while another row is selected
        /// (Mono raises CellClick before the selection moves), or offers it again once moved.
        /// </summary>
        [Fact]
        public void Download_LandsUnderAFreeName_OpensFromTheStateCell()
        {
            string name = "dl-" + _tag + ".txt";
            string taken = Path.Combine(AppPaths.DefaultDownloadDirectory, name);
            string landed = Path.Combine(AppPaths.DefaultDownloadDirectory, "dl-" + _tag + " (1).txt");
            Put(name, "cloud content");
            Put("docs/");
            Directory.CreateDirectory(AppPaths.DefaultDownloadDirectory);
            // A file of the same name already sits in the download folder, so the download must
            // land as "dl-<tag> (1).txt".
            File.WriteAllText(taken, "already here");
            using (FakeShell shell = new FakeShell())
            {
                OnCloudTab(Connected(), (form, grid) =>
                {
                    At(form, grid, "123 云盘", "docs", name);
                    DoubleClick(grid, name);
                    // Column 5 shows the open action once the download is done, and column 6 shows
                    // its progress.
                    Until(() => State(grid, name) == "打开");
                    Assert.Equal("100%", Row(grid, name).Cells[6].Value);
                    Assert.Equal("cloud content", File.ReadAllText(landed));
                    // Another row is selected before CellClick is raised on the done row's column
                    // 5, and the landed path must still reach xdg-open.
                    Select(grid, "docs");
                    Raise(grid, "OnCellClick", name, 5);
                    Assert.Contains(landed, shell.Opened());
                    // After the file is moved away, a click on the state cell shows the
                    // missing-file dialog and the row stops offering to open it; a fresh download
                    // from the menu lands under the same free name, which the move has freed.
                    File.Move(landed, landed + ".moved");
                    Raise(grid, "OnCellClick", name, 5);
                    Assert.Contains("文件不存在", _dialogs);
                    Assert.NotEqual("打开", State(grid, name));
                    Select(grid, name);
                    Menu(grid, "立即下载(&D)");
                    Until(() => State(grid, name) == "打开");
                    Assert.Equal("cloud content", File.ReadAllText(landed));
                });
            }
        }

        [Fact]
        public void Queue_DownloadsInQueueOrder_RemovedFileIsNotDownloaded_AndWaitsForAToolDownload()
        {
            // Four tagged names, a to d; each file holds its own name as content.
            string[] n = new[] { "a", "b", "c", "d" }.Select(x => x + "-" + _tag + ".txt").ToArray();
            foreach (string name in n) Put(name, name);
            // A 32 MiB tool (32 << 20 bytes) makes a download long enough that a queued cloud file
            // has to wait for it.
            _backend.AddTool("big.bin", new byte[32 << 20], "Big", false);
            OnCloudTab(Connected(), (form, grid) =>
            {
                At(form, grid, "123 云盘", n);
                // No pumping between clicks: d is still starting while c, b, a queue up.
                foreach (string name in n.Reverse())
                {
                    Select(grid, name);
                    Menu(grid, "加入任务队列(&Q)");
                }
                // b is still waiting behind the others, so it can be taken off the queue before it
                // starts.
                Assert.Equal("排队中", State(grid, n[1]));
                Select(grid, n[1]);
                Menu(grid, "从任务队列移除(&R)");
                Until(() => new[] { n[0], n[2], n[3] }.All(name => State(grid, name) == "打开"));
                // Recent downloads, newest first: d, c, a.
                List<string> recent = Ui.Find<ListBox>(form).Items.Cast<string>().ToList();
                // FindIndex gives -1 for a name that is missing, so the check on done[0] also
                // proves that a was recorded.
                int[] done = n.Select(name => recent.FindIndex(line => line.StartsWith(name + " "))).ToArray();
                Assert.True(done[0] >= 0 && done[0] < done[2] && done[2] < done[3]);
                Assert.Equal("未下载", State(grid, n[1]));
                Assert.False(File.Exists(Path.Combine(AppPaths.DefaultDownloadDirectory, n[1])));
                // Queued during a tool download, b starts when that ends.
                DataGridView tools = Ui.All(form).OfType<DataGridView>().First();
                Until(() => tools.Rows.Count == 1);
                // The big tool download starts before b is queued; b stays queued until that
                // download ends and then runs.
                DoubleClick(tools, "Big");
                Select(grid, n[1]);
                Menu(grid, "加入任务队列(&Q)");
                Assert.Equal("排队中", State(grid, n[1]));
                Until(() => State(grid, n[1]) == "打开");
            });
        }

        [Fact]
        public void ExpiredSession_RefreshIsRefused_AndTheSessionIsCleared()
        {
            Put("a.txt", "a");
            CloudDriveService cloud = Connected();
            OnCloudTab(cloud, (form, grid) =>
            {
                At(form, grid, "123 云盘", "a.txt");
                // A restarted backend has dropped every session it gave out, so the next refresh
                // is refused and the service must forget its session.
                _backend.Start();
                Click(form, "刷新目录");
                Until(() => Strip(form).Contains("重新登录"));
                Assert.False(cloud.HasSession);
            });
        }

        /// <summary>
        /// Logs in with the backend's password and blocks on the task; a refused login fails the
        /// test at once.
        /// </summary>
        private CloudDriveService Connected()
        {
            CloudDriveService cloud = new CloudDriveService(_backend.Settings(), _http);
            Assert.True(cloud.LoginAsync(Backend.Password, CancellationToken.None).Result);
            return cloud;
        }

        /// <summary>A file, or a folder when content is null.</summary>
        private void Put(string relative, string content = null)
        {
            // For a file, only its parent folders are created; for example, "文档/sub/x.txt" creates
            // 文档/sub and then writes x.txt.
            string path = Path.Combine(_backend.CloudDirectory, relative);
            Directory.CreateDirectory(content == null ? path : Path.GetDirectoryName(path));
            if (content != null) File.WriteAllText(path, content);
        }

        private void OnCloudTab(CloudDriveService cloud, Action<MainForm, DataGridView> body)
        {
            // Tab 1 is the cloud tab; any dialog shown meanwhile is answered OK and its title
            // added to _dialogs.
            Ui.WithMainForm(_backend, _http, cloud, 1, _dialogs, body);
        }

        /// <summary>Waits for this path label and these rows.</summary>
        private static void At(MainForm form, DataGridView grid, string path, params string[] names)
        {
            // The path label must match exactly and the rows must come in exactly this order;
            // Until fails the test after Pump's 15 s default.
            Until(() => Ui.All(form).OfType<Label>().Any(l => l.Text == path) && Names(grid).SequenceEqual(names));
        }
    }
}
