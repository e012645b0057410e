using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using ElsaNex.Services;
using ElsaNex.ViewModels;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace ElsaNex.Tests
{
    public sealed class ToolsTabTests : IDisposable
    {
        private const string MenuKey = @"Software\Classes\Directory\Background\shell\ElsaNex";
        private readonly Backend _backend = new Backend();
        private readonly HttpClient _http = new HttpClient();

        public void Dispose()
        {
            _http.Dispose();
            _backend.Dispose();
        }

        private MainViewModel NewVm()
        {
            return new MainViewModel(_backend.SettingsService(), _http);
        }

        private async Task<MainViewModel> Loaded()
        {
            MainViewModel vm = NewVm();
            await vm.RefreshAsync();
            return vm;
        }

        private byte[] Tool(string name, int size = 1000)
        {
            byte[] content = new byte[size];
            new Random(size).NextBytes(content);
            _backend.AddTool(name + ".bin", content, name, false);
            return content;
        }

        private string[] Downloaded()
        {
            return Directory.Exists(_backend.DownloadDirectory) ? Directory.GetFiles(_backend.DownloadDirectory) : new string[0];
        }

        private static string[] Names(MainViewModel vm)
        {
            return vm.VisibleItems.Select(i => i.Name).ToArray();
        }

        [Fact]
        public async Task Refresh_ListsTheBackendsToolsInOrder_AndEachFailureIsToldOnce()
        {
            _backend.AddTool("z.bin", new byte[1536], "Zeta", true, "2.1", "网络");
            _backend.AddTool("a.bin", new byte[10], "Alpha", false);
            MainViewModel vm = NewVm();
            Assert.Equal("尚未同步", vm.LastRefreshText);
            await vm.RefreshAsync();
            Assert.Equal(new[] { "1 Zeta 2.1 网络 1.5 KB True", "2 Alpha 1.0 工具 10 B False" }, vm.VisibleItems.Select(i => string.Join(" ", i.Index, i.Name, i.VersionText, i.CategoryText, i.SizeText, i.FirstDeploy)));
            Assert.Equal("共 2 个工具", vm.CountText);
            Assert.Equal("刚刚同步", vm.LastRefreshText);
            Assert.Equal("工具清单已同步，共 2 个工具", vm.StatusText);
            Assert.False(vm.HasError);
            List<string> told = new List<string>();
            vm.ErrorDetailsRequested += (s, e) => told.Add(e);
            _backend.Stop();
            await vm.RefreshAsync();
            Assert.True(vm.HasError);
            Assert.Contains("api/tools", vm.ErrorText);
            Assert.StartsWith("工具清单同步失败", vm.StatusText);
            Assert.Equal(new[] { vm.ErrorText }, told);
            await vm.RefreshAsync();
            Assert.Equal(2, told.Count);
        }

        [Fact]
        public async Task Query_FiltersByName_ClearQueryShowsAllAgain()
        {
            Tool("Alpha");
            Tool("Beta");
            Tool("Alphorn");
            MainViewModel vm = await Loaded();
            int raised = 0;
            vm.VisibleItemsChanged += delegate { raised++; };
            vm.Query = "ph";
            Assert.Equal(new[] { "Alpha", "Alphorn" }, Names(vm));
            Assert.Equal("显示 2 / 共 3 个工具", vm.CountText);
            Assert.Equal(1, raised);
            vm.ClearQuery();
            Assert.Equal(string.Empty, vm.Query);
            Assert.Equal(new[] { "Alpha", "Beta", "Alphorn" }, Names(vm));
            Assert.Equal(2, raised);
        }

        [Fact]
        public async Task Download_PutsTheFileInTheDownloadFolder_AndTellsIt()
        {
            byte[] content = Tool("Alpha", 300000);
            MainViewModel vm = await Loaded();
            List<UiNotification> told = new List<UiNotification>();
            vm.NotificationRequested += (s, n) => told.Add(n);
            DownloadItemViewModel item = vm.VisibleItems[0];
            await vm.DownloadAsync(item);
            string path = Path.Combine(_backend.DownloadDirectory, "Alpha.bin");
            Assert.Equal(new[] { path }, Downloaded());
            Assert.Equal(content, File.ReadAllBytes(path));
            Assert.Equal(DownloadState.Completed, item.State);
            Assert.Equal(100, item.Progress);
            Assert.Equal("下载完成 Alpha", string.Join(" ", told.Select(n => n.Title + " " + n.Message)));
            Assert.Equal("Alpha.bin", vm.Recent[0].Name);
        }

        [Fact]
        public async Task Download_WhenTheFileDoesNotMatchItsHash_FailsAndLeavesNoFile()
        {
            Tool("Alpha");
            MainViewModel vm = await Loaded();
            File.WriteAllBytes(Path.Combine(_backend.ToolsDirectory, "Alpha.bin"), new byte[1000]);
            await vm.DownloadAsync(vm.VisibleItems[0]);
            Assert.Equal(DownloadState.Failed, vm.VisibleItems[0].State);
            Assert.Empty(Downloaded());
        }

        [Fact]
        public async Task CancelDownload_WhileDownloading_EndsCanceledAndLeavesNoFile()
        {
            Tool("Big", 8 << 20);
            MainViewModel vm = await Loaded();
            DownloadItemViewModel item = vm.VisibleItems[0];
            vm.PropertyChanged += delegate
            {
                if (item.State == DownloadState.Downloading) vm.CancelDownload();
            };
            await vm.DownloadAsync(item);
            Assert.Equal(DownloadState.Canceled, item.State);
            Assert.Empty(Downloaded());
        }

        [Fact]
        public async Task Open_ShowsTheResultsFolder_TheDownloadFolder_AndTheLog()
        {
            Tool("Alpha");
            MainViewModel vm = await Loaded();
            await vm.DownloadAsync(vm.VisibleItems[0]);
            using (FakeShell shell = new FakeShell())
            {
                vm.RevealResult();
                Assert.True(SpinWait.SpinUntil(() => shell.Opened().Length == 1, 5000));
                vm.OpenDownloadsFolder();
                Assert.True(SpinWait.SpinUntil(() => shell.Opened().Length == 2, 5000));
                vm.OpenLogs();
                Assert.True(SpinWait.SpinUntil(() => shell.Opened().Length == 3, 5000));
                Assert.Equal(new[] { _backend.DownloadDirectory, _backend.DownloadDirectory, LogService.CurrentFile }, shell.Opened());
            }
        }

        [Fact]
        public async Task CopyLink_PutsTheToolsAddressOnTheClipboard()
        {
            Tool("Alpha");
            MainViewModel vm = await Loaded();
            string copied = null;
            Ui.Run(() =>
            {
                vm.CopyLink(vm.VisibleItems[0]);
                copied = Clipboard.GetText();
            });
            Assert.Equal("http://127.0.0.1:" + _backend.Port + "/files/0/Alpha.bin", copied);
        }

        /// <summary>Each run logs "name+" then, 300 ms later, "name-".</summary>
        [Fact]
        public async Task Deploy_RunsOnlyTheMarkedToolsInListOrder_OneAfterAnother()
        {
            string log = Path.Combine(_backend.Root, "runs.txt");
            string source = "class P { static void Main() { string n = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);"
                + " System.IO.File.AppendAllText(@\"" + log + "\", n + \"+\\n\"); System.Threading.Thread.Sleep(300);"
                + " System.IO.File.AppendAllText(@\"" + log + "\", n + \"-\\n\"); } }";
            CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_backend.Root, "run.exe") };
            Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(options, source).Errors.HasErrors);
            byte[] exe = File.ReadAllBytes(options.OutputAssembly);
            _backend.AddTool("zulu.exe", exe, "Zulu", true);
            _backend.AddTool("alpha.exe", exe, "Alpha", false);
            _backend.AddTool("mike.exe", exe, "Mike", true);
            MainViewModel vm = await Loaded();
            await vm.DeployAsync();
            Assert.Equal(new[] { "zulu.exe+", "zulu.exe-", "mike.exe+", "mike.exe-" }, File.ReadAllLines(log));
        }

        [Fact]
        public void RepairContextMenu_CreatesThenKeepsThenRepairsTheEntry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
            try
            {
                MainViewModel vm = NewVm();
                Assert.False(vm.IsContextMenuInstalled);
                Assert.Equal(ContextMenuOutcome.Created, vm.RepairContextMenu());
                Assert.True(vm.IsContextMenuInstalled);
                Assert.Equal(ContextMenuOutcome.AlreadyInstalled, vm.RepairContextMenu());
                using (RegistryKey command = Registry.CurrentUser.CreateSubKey(MenuKey + @"\command"))
                {
                    command.SetValue(string.Empty, "\"other.exe\"");
                }
                Assert.False(NewVm().IsContextMenuInstalled);
                Assert.Equal(ContextMenuOutcome.Repaired, vm.RepairContextMenu());
                Assert.True(vm.IsContextMenuInstalled);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
            }
        }

        [Fact]
        public async Task Recent_ListsDownloadsNewestFirst_SurvivesRestart_AndClears()
        {
            Tool("Alpha");
            Tool("Beta");
            MainViewModel vm = await Loaded();
            vm.ClearRecentHistory();
            await vm.DownloadAsync(vm.VisibleItems[0]);
            await vm.DownloadAsync(vm.VisibleItems[1]);
            Assert.Equal(new[] { "Beta.bin", "Alpha.bin" }, vm.Recent.Select(r => r.Name));
            Assert.Equal(new[] { "Beta.bin", "Alpha.bin" }, NewVm().Recent.Select(r => r.Name));
            vm.ClearRecentHistory();
            Assert.Empty(vm.Recent);
            Assert.Empty(NewVm().Recent);
        }
    }
}
