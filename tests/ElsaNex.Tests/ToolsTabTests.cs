/*
 * Tests the tools tab and MainViewModel against a BackendStub that publishes tools added with
 * AddTool. Some tests drive a MainViewModel directly with awaits. Others open the MainForm on tab
 * 0 and wait until the grid shows the expected number of tools and the sync label reports a fresh
 * sync. The tests cover the list's columns and an unreachable backend, search, downloads with
 * progress and hash checking, and cancelling while downloading or verifying. They also cover
 * opening folders through FakeShell, copying a tool's address, first deployment of marked tools,
 * the Explorer context-menu registry entry, the log button, and the recent-downloads list across
 * restarts.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;
using ElsaNex.ViewModels;
using ElsaNex.Views;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;
using static ElsaNex.Tests.Ui;

namespace ElsaNex.Tests
{
    public sealed class ToolsTabTests : IDisposable
    {
        /// <summary>
        /// Key under the current user's classes that the context-menu test installs, repairs and
        /// finally restores.
        /// </summary>
        private const string MenuKey = @"Software\Classes\Directory\Background\shell\ElsaNex";
        private readonly Backend _backend = new Backend();
        private readonly HttpClient _http = new HttpClient();
        private readonly List<string> _dialogs = new List<string>();

        public ToolsTabTests()
        {
            AppActivityMonitor.Shared.IdleTimeout = TimeSpan.FromMinutes(10);
            AppActivityMonitor.Shared.MarkActive();
        }

        public void Dispose()
        {
            _http.Dispose();
            _backend.Dispose();
        }

        private MainViewModel NewVm()
        {
            // A view model without any form, reading the backend's settings file.
            return new MainViewModel(_backend.SettingsService(), _http);
        }

        private async Task<MainViewModel> Loaded()
        {
            MainViewModel vm = NewVm();
            // After RefreshAsync, VisibleItems holds the backend's tools, which the direct tests
            // index into.
            await vm.RefreshAsync();
            return vm;
        }

        private byte[] Tool(string name, int size = 1000)
        {
            // The size seeds Random, so tools of equal size get equal bytes; the tool's file is
            // the name plus ".bin".
            byte[] content = new byte[size];
            new Random(size).NextBytes(content);
            _backend.AddTool(name + ".bin", content, name, false);
            return content;
        }

        private string[] Downloaded()
        {
            // A download folder that does not exist yet counts as no downloads.
            return Directory.Exists(_backend.DownloadDirectory) ? Directory.GetFiles(_backend.DownloadDirectory) : new string[0];
        }

        /// <summary>A MainForm on its tools tab, once the list shows this many tools.</summary>
        private void OnToolsTab(int tools, Action<MainForm, DataGridView> body)
        {
            WithMainForm(_backend, _http, new CloudDriveService(_backend.Settings(), _http), 0, _dialogs, (form, grid) =>
            {
                // Strip label 2 shows "刚刚同步" once the list has synced, so the rows are complete
                // before the body runs.
                Until(() => grid.Rows.Count == tools && Strip(form, 2) == "刚刚同步");
                body(form, grid);
            });
        }

        [Fact]
        public void ToolList_ShowsTheBackendsToolsInOrder_AndAnUnreachableBackendWithDetails()
        {
            _backend.AddTool("z.bin", new byte[1536], "Zeta", true, "2.1", "网络");
            _backend.AddTool("a.bin", new byte[10], "Alpha", false, "1.0", string.Empty);
            OnToolsTab(2, (form, grid) =>
            {
                // Rows keep the backend's order, not a sorted one. Each row joins index, name,
                // category (or the version when the category is empty), size, first-deploy mark,
                // state and progress; 1536 bytes shows as 1.5 KB and 10 bytes as 10 B.
                Assert.Equal(new[] { "1|Zeta|网络|1.5 KB|首次部署|未下载|0%", "2|Alpha|1.0|10 B||未下载|0%" }, grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                Assert.Equal("工具清单已同步，共 2 个工具 共 2 个工具", Strip(form) + " " + Strip(form, 1));
                // With the backend stopped, the next refresh fails: the status says so, one
                // error-details dialog appears, and the status text's tooltip names the api/tools
                // address.
                _backend.Stop();
                Click(form, "刷新清单");
                Until(() => Strip(form).StartsWith("工具清单同步失败") && _dialogs.Count > 0);
                // Pumps a little longer to show that no second dialog follows.
                PumpFor(300);
                Assert.Equal(new[] { "错误详情" }, _dialogs);
                Assert.Contains("api/tools", Find<StatusStrip>(form).Items[0].ToolTipText);
            });
        }

        [Fact]
        public void Search_FiltersTheToolList_ClearSearchShowsAllAgain()
        {
            Tool("Alpha");
            Tool("Beta");
            Tool("Alphorn");
            OnToolsTab(3, (form, grid) =>
            {
                // "ph" matches Alpha and Alphorn; label 1 then counts shown tools against all
                // tools.
                Find<TextBox>(form).Text = "ph";
                Assert.Equal(new[] { "Alpha", "Alphorn" }, Names(grid));
                Assert.Equal("显示 2 / 共 3 个工具", Strip(form, 1));
                Click(form, "清空搜索");
                Assert.Equal(string.Empty, Find<TextBox>(form).Text);
                // Clearing the search restores the backend's order, Alpha, Beta, Alphorn.
                Assert.Equal(new[] { "Alpha", "Beta", "Alphorn" }, Names(grid));
            });
        }

        [Fact]
        public void Download_DoubleClickPutsTheFileInTheDownloadFolder_AndTellsIt()
        {
            // 300000 bytes is 293.0 KB (300000 / 1024 ≈ 292.97), the size the detail labels must
            // show.
            byte[] content = Tool("Alpha", 300000);
            OnToolsTab(1, (form, grid) =>
            {
                DoubleClick(grid, "Alpha");
                Until(() => State(grid, "Alpha") == "已完成");
                Assert.Equal("100%", Row(grid, "Alpha").Cells[6].Value);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(_backend.DownloadDirectory, "Alpha.bin")));
                Assert.Equal("下载完成：Alpha", Strip(form));
                // The details show speed, remaining time and done / total size, separated by three
                // spaces.
                Assert.Matches(@"速度 \S+ \S+/s   剩余 \S+.*   大小 293\.0 KB / 293\.0 KB", Labels(form));
            });
        }

        [Fact]
        public async Task Download_WhenTheFileDoesNotMatchItsHash_FailsAndLeavesNoFile()
        {
            Tool("Alpha");
            MainViewModel vm = await Loaded();
            // The file is rewritten after the list was loaded, so its bytes no longer match the
            // listed hash; the download must fail and leave no file behind.
            File.WriteAllBytes(Path.Combine(_backend.ToolsDirectory, "Alpha.bin"), new byte[1000]);
            await vm.DownloadAsync(vm.VisibleItems[0]);
            Assert.Equal(DownloadState.Failed, vm.VisibleItems[0].State);
            Assert.Empty(Downloaded());
        }

        [Fact]
        public void Cancel_StopsTheRunningDownload_AndLeavesNoFile()
        {
            // 64 MiB keeps the download running long enough to cancel it midway.
            Tool("Big", 64 << 20);
            OnToolsTab(1, (form, grid) =>
            {
                DoubleClick(grid, "Big");
                Until(() => State(grid, "Big") == "下载中" && Find<Button>(form, "取消任务").Enabled);
                Click(form, "取消任务");
                Until(() => State(grid, "Big") == "已取消");
                Assert.Empty(Downloaded());
            });
        }

        [Fact]
        public async Task Cancel_WhileTheFileIsChecked_EndsCanceled_WithNoFileAndNoRecentEntry()
        {
            Tool("Alpha");
            MainViewModel vm = await Loaded();
            // Starts from an empty history, so any entry in Recent afterwards would come from this
            // download.
            vm.ClearRecentHistory();
            DownloadItemViewModel item = vm.VisibleItems[0];
            // Cancels inside the first property change that finds the item verifying, so the
            // cancel lands during the hash check.
            vm.PropertyChanged += delegate
            {
                if (item.State == DownloadState.Verifying) vm.CancelDownload();
            };
            await vm.DownloadAsync(item);
            Assert.Equal(DownloadState.Canceled, item.State);
            Assert.Empty(Downloaded());
            Assert.Empty(vm.Recent);
        }

        [Fact]
        public void Open_ShowsTheResultsFolder_AndTheDownloadFolder()
        {
            Tool("Alpha");
            using (FakeShell shell = new FakeShell())
            {
                OnToolsTab(1, (form, grid) =>
                {
                    DoubleClick(grid, "Alpha");
                    Until(() => Find<Button>(form, "打开文件位置").Enabled);
                    // Each of the three buttons must hand the download folder to xdg-open, three
                    // calls in all.
                    Click(form, "打开文件位置");
                    Click(form, "下载目录");
                    Click(form, "打开下载目录");
                });
                // Checked after the form has closed, waiting up to 5 s for all three lines.
                Assert.True(Pump(() => shell.Opened().Length == 3, 5000));
                Assert.Equal(Enumerable.Repeat(_backend.DownloadDirectory, 3), shell.Opened());
            }
        }

        [Fact]
        public void CopyLink_FromTheRowMenu_PutsTheToolsAddressOnTheClipboard()
        {
            Tool("Alpha");
            OnToolsTab(1, (form, grid) =>
            {
                Select(grid, "Alpha");
                Menu(grid, "复制下载地址");
                // The expected address is built from the backend's port and the tool's file name.
                Assert.Equal("http://127.0.0.1:" + _backend.Port + "/files/0/Alpha.bin", Clipboard.GetText());
            });
        }

        /// <summary>
        /// Each run logs "name+" then, 1 s later, "name-". A download that the user starts while a
        /// deployed tool runs is refused, and no marked tool is skipped.
        /// </summary>
        [Fact]
        public void Deploy_RunsOnlyTheMarkedToolsInListOrder_RefusingADownloadStartedMeanwhile()
        {
            string log = Path.Combine(_backend.Root, "runs.txt");
            // One small program is compiled and published under three file names, so each run logs
            // under the name it was saved as.
            string source = "class P { static void Main() { string n = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);"
                + " System.IO.File.AppendAllText(@\"" + log + "\", n + \"+\\n\"); System.Threading.Thread.Sleep(1000);"
                + " System.IO.File.AppendAllText(@\"" + log + "\", n + \"-\\n\"); } }";
            CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_backend.Root, "run.exe") };
            // Compiles with CSharpCodeProvider; any compile error fails the test.
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(options, source).Errors.HasErrors);
            byte[] exe = File.ReadAllBytes(options.OutputAssembly);
            // Zulu and Mike are marked for first deployment and Alpha, between them, is not; the
            // button's label carries the count of marked tools, 2.
            _backend.AddTool("zulu.exe", exe, "Zulu", true);
            _backend.AddTool("alpha.exe", exe, "Alpha", false);
            _backend.AddTool("mike.exe", exe, "Mike", true);
            OnToolsTab(3, (form, grid) =>
            {
                Click(form, "首次部署 (2)");
                Until(() => State(grid, "Zulu") == "运行中");
                // A double-click on Alpha while Zulu runs is refused with a status message, and
                // Alpha stays undownloaded.
                DoubleClick(grid, "Alpha");
                Assert.StartsWith("下载：当前已有下载任务", Strip(form));
                // Waits up to 30 s for both marked tools to be downloaded and run one after the
                // other.
                Assert.True(Pump(() => Labels(form).Contains("首次部署结束：2/2 个工具已完成"), 30000));
                Assert.Equal("未下载", State(grid, "Alpha"));
            });
            // Exactly one dialog was shown, the first-deployment one.
            Assert.Equal("首次部署", _dialogs.Single());
            // Each run ends before the next begins, in list order: Zulu, then Mike.
            Assert.Equal(new[] { "zulu.exe+", "zulu.exe-", "mike.exe+", "mike.exe-" }, File.ReadAllLines(log));
        }

        /// <summary>Puts back whatever entry was there before.</summary>
        [Fact]
        public void ContextMenu_InstallsThenKeepsThenRepairsTheEntry_AndTheStatusStripTells()
        {
            Dictionary<string, object> before = new Dictionary<string, object>();
            // Saves the values under the key and its command subkey, each stored as "path|name".
            foreach (string path in new[] { MenuKey, MenuKey + @"\command" })
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (key != null) foreach (string name in key.GetValueNames()) before[path + "|" + name] = key.GetValue(name);
                }
            }
            // Starts with no entry; passing false means no error is raised when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
            try
            {
                OnToolsTab(0, (form, grid) =>
                {
                    // Label 3 shows the entry's state; each click either installs the entry,
                    // leaves a correct one alone, or repairs one whose command points elsewhere.
                    Assert.Equal("右键菜单：未安装", Strip(form, 3));
                    Click(form, "右键菜单");
                    Assert.Equal("右键菜单：已添加到资源管理器右键菜单 右键菜单：已安装", Strip(form) + " " + Strip(form, 3));
                    Click(form, "右键菜单");
                    Assert.Equal("右键菜单：右键菜单已安装，无需修复", Strip(form));
                    // Points the command at another program so the next click has to repair it.
                    using (RegistryKey command = Registry.CurrentUser.CreateSubKey(MenuKey + @"\command")) command.SetValue(string.Empty, "\"other.exe\"");
                    Click(form, "右键菜单");
                    Assert.Equal("右键菜单：右键菜单已修复，指向当前程序 右键菜单：已安装", Strip(form) + " " + Strip(form, 3));
                });
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
                foreach (KeyValuePair<string, object> value in before)
                {
                    // Recreates each saved value under the path it came from.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(value.Key.Split('|')[0])) key.SetValue(value.Key.Split('|')[1], value.Value);
                }
            }
        }

        [Fact]
        public void Logs_OpensTheLog()
        {
            using (FakeShell shell = new FakeShell())
            {
                // The log button must hand the current log file to xdg-open.
                OnToolsTab(0, (form, grid) => Click(form, "日志"));
                Assert.Equal(new[] { LogService.CurrentFile }, shell.Opened());
            }
        }

        [Fact]
        public void Recent_ListsDownloadsNewestFirst_WithSizeAndTime_SurvivesRestart_AndClears()
        {
            Tool("Alpha");
            Tool("Beta");
            string[] lines = null;
            OnToolsTab(2, (form, grid) =>
            {
                // Clears first, so only this test's two downloads are listed.
                Click(form, "清空记录");
                DoubleClick(grid, "Alpha");
                Until(() => State(grid, "Alpha") == "已完成");
                DoubleClick(grid, "Beta");
                Until(() => State(grid, "Beta") == "已完成");
                Until(() => Find<ListBox>(form).Items.Count == 2);
                lines = Find<ListBox>(form).Items.Cast<string>().ToArray();
            });
            // Newest first, Beta above Alpha; each line holds the file name, the size and a "dd-dd
            // dd:dd" time stamp, separated by two spaces.
            Assert.Matches(@"^Beta\.bin  1000 B  \d\d-\d\d \d\d:\d\d$", lines[0]);
            Assert.StartsWith("Alpha.bin  1000 B  ", lines[1]);
            // A second MainForm shows the same lines again, so the history survives a restart;
            // clearing it there leaves a new view model with no entries.
            OnToolsTab(2, (form, grid) =>
            {
                Until(() => Find<ListBox>(form).Items.Cast<string>().SequenceEqual(lines));
                Click(form, "清空记录");
                Until(() => Find<ListBox>(form).Items.Count == 0);
            });
            Assert.Empty(NewVm().Recent);
        }
    }
}
