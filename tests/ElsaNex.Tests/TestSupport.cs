/*
 * Shared test helpers. Ui runs every form on one background STA thread fed by a queue, and offers
 * lookups and clicks on controls, grids and menus. Backend starts a BackendStub on a free loopback
 * port over its own temporary tools and cloud folders, and hands out AppSettings pointing at it.
 * FakeShell puts a script on PATH that records what the program asks the desktop to open. Tests
 * create a Backend, run their body through Ui.Run or Ui.WithMainForm, and wait with Pump or Until,
 * which keep the message loop turning. Parallel test runs are turned off for the assembly, so
 * tests never overlap on the UI thread, the PATH variable or the shared activity monitor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ElsaNex.Services;
using ElsaNex.Stub;
using ElsaNex.Views;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElsaNex.Tests
{
    /// <summary>
    /// Every form of the tests lives on this one STA thread, which pumps messages while a test
    /// waits, so timers, BeginInvoke and awaits in the forms run as they do in the program.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Queue of work for the UI thread; items run one at a time, in the order they were added.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // A background thread, so it never keeps the test process alive; it runs queued
            // actions until the process ends.
            Thread thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // WinForms controls and the clipboard need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            // The action's exception is caught on the UI thread and rethrown here with its
            // original stack trace, so a failed assert fails the calling test.
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                // Blocks the test thread until the action has run; calling Run from the UI thread
                // itself would wait forever.
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps messages until the condition holds; false when the time runs out.</summary>
        public static bool Pump(Func<bool> condition, int timeoutMs = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked first, so one that is already true returns at once;
            // otherwise each round does DoEvents and then sleeps 10 ms.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void PumpFor(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The extra second of timeout keeps Pump from giving up before the wait itself ends.
            Pump(() => watch.ElapsedMilliseconds >= milliseconds, milliseconds + 1000);
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth first: each child comes right before its own descendants, so "first" in Find
            // means first in this order.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in All(child)) yield return nested;
            }
        }

        public static T Find<T>(Control root, string text = null) where T : Control
        {
            // Throws when no control matches, which fails the test.
            return All(root).OfType<T>().First(c => text == null || c.Text == text);
        }

        /// <summary>
        /// A MainForm as the start makes it, shown on the given tab; every dialog it opens is
        /// answered OK, and its title kept.
        /// </summary>
        public static void WithMainForm(Backend backend, HttpClient http, CloudDriveService cloud, int tab, List<string> dialogs, Action<MainForm, DataGridView> body)
        {
            Run(() =>
            {
                // Built from a settings file through SettingsService, the way the program reads
                // its settings.
                using (MainForm form = new MainForm(backend.SettingsService(), http, cloud))
                using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // Every 50 ms, each other visible form is treated as a dialog: its title is
                    // recorded and DialogResult is set to OK.
                    closer.Tick += delegate
                    {
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                        {
                            dialogs.Add(dialog.Text);
                            dialog.DialogResult = DialogResult.OK;
                        }
                    };
                    closer.Start();
                    try
                    {
                        form.Show();
                        // The grid handed to the body is the tab-th grid in control order: 0 for
                        // tools, 1 for cloud.
                        Find<TabControl>(form).SelectedIndex = tab;
                        body(form, All(form).OfType<DataGridView>().ElementAt(tab));
                    }
                    finally
                    {
                        // Closing in finally shuts the form down even when the body failed.
                        form.Close();
                    }
                }
            });
        }

        /// <summary>Every label's text, a line each.</summary>
        public static string Labels(Form form)
        {
            StringBuilder text = new StringBuilder();
            // Status strip items are not controls, so their text is not included here; Strip reads
            // those.
            foreach (Control control in All(form)) if (control is Label) text.Append(control.Text).Append('\n');
            return text.ToString();
        }

        public static void Until(Func<bool> condition)
        {
            // Fails the test when the condition is not met within Pump's 15 s default.
            Xunit.Assert.True(Pump(condition));
        }

        /// <summary>The status strip's label: 0 status, 1 count, 2 last sync, 3 right-click menu or cloud.</summary>
        public static string Strip(Form form, int label = 0)
        {
            return Find<StatusStrip>(form).Items[label].Text;
        }

        public static void Click(Form form, string text)
        {
            Find<Button>(form, text).PerformClick();
        }

        /// <summary>Column 1 of either grid holds the name.</summary>
        public static string[] Names(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToArray();
        }

        public static DataGridViewRow Row(DataGridView grid, string name)
        {
            // The first row with this name; throws when no row has it.
            return grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == name);
        }

        public static string State(DataGridView grid, string name)
        {
            // Column 5 holds the row's state text.
            return (string)Row(grid, name).Cells[5].Value;
        }

        public static void Select(DataGridView grid, string name)
        {
            // Clearing first leaves exactly this row selected when a menu item or event follows.
            grid.ClearSelection();
            Row(grid, name).Selected = true;
        }

        public static void Menu(DataGridView grid, string text)
        {
            // Clicks the grid's context menu item by its text without opening the menu.
            grid.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>Raises the grid's own protected cell event on the row, as a mouse would.</summary>
        public static void Raise(DataGridView grid, string onEvent, string name, int column)
        {
            // Calls the protected OnCellClick or OnCellDoubleClick by reflection with this row's
            // index, so the grid raises its event to the form's handlers.
            typeof(DataGridView).GetMethod(onEvent, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, Row(grid, name).Index) });
        }

        /// <summary>A double-click: the first click has selected the row.</summary>
        public static void DoubleClick(DataGridView grid, string name)
        {
            Select(grid, name);
            Raise(grid, "OnCellDoubleClick", name, 1);
        }
    }

    /// <summary>
    /// The backend stand-in from stubs/, on a free loopback port, over folders of its own.
    /// </summary>
    public sealed class Backend : IDisposable
    {
        public const string Password = "feixun325";
        private BackendStub _stub;

        public Backend()
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // backend can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = Path.Combine(Path.GetTempPath(), "elsanex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ToolsDirectory);
            Directory.CreateDirectory(CloudDirectory);
            // An empty tool list, so the backend starts with no tools until AddTool appends lines.
            File.WriteAllText(Path.Combine(ToolsDirectory, BackendStub.ToolListFile), string.Empty);
            Start();
        }

        public int Port { get; private set; }
        public string Root { get; private set; }
        public string ToolsDirectory { get { return Path.Combine(Root, "tools"); } }
        public string CloudDirectory { get { return Path.Combine(Root, "cloud"); } }
        public string DownloadDirectory { get { return Path.Combine(Root, "downloads"); } }

        public AppSettings Settings()
        {
            // Tool downloads go to the backend's own downloads folder, which Dispose removes with
            // the rest.
            return new AppSettings { ServerUrl = "http://127.0.0.1:" + Port + "/", DownloadDirectory = DownloadDirectory };
        }

        /// <summary>The settings as the program reads them: through a file and SettingsService.</summary>
        public SettingsService SettingsService()
        {
            string path = Path.Combine(Root, "appsettings.json");
            // Each call writes a fresh settings file with the backend's address and returns a
            // service that reads it.
            File.WriteAllText(path, JsonConvert.SerializeObject(Settings()), Encoding.UTF8);
            return new SettingsService(path);
        }

        public void AddTool(string fileName, byte[] content, string name, bool firstDeploy, string version = "1.0", string category = "工具")
        {
            File.WriteAllBytes(Path.Combine(ToolsDirectory, fileName), content);
            // One line per tool, with fields separated by "|": file name, name, version, category,
            // and yes or no for first deploy, e.g. "z.bin|Zeta|2.1|网络|yes".
            File.AppendAllText(Path.Combine(ToolsDirectory, BackendStub.ToolListFile), string.Join("|", fileName, name, version, category, firstDeploy ? "yes" : "no") + "\n", Encoding.UTF8);
        }

        public void Stop()
        {
            // Does nothing when the backend is already stopped.
            if (_stub != null) _stub.Dispose();
            _stub = null;
        }

        /// <summary>A fresh stand-in on the same port: the sessions it gave out are gone.</summary>
        public void Start()
        {
            Stop();
            _stub = new BackendStub(Port, Password, ToolsDirectory, CloudDirectory);
            _stub.Start();
        }

        public void Dispose()
        {
            Stop();
            // A folder that cannot be deleted with an IOException is left behind rather than
            // failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Puts an xdg-open on PATH that records what the program asked the desktop to open.
    /// </summary>
    public sealed class FakeShell : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "elsanex-shell-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");

        public FakeShell()
        {
            Directory.CreateDirectory(_directory);
            string script = Path.Combine(_directory, "xdg-open");
            // The script appends its first argument, as one line, to opened.txt in the same
            // folder.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + OpenedFile + "\"\n");
            // Marks the script executable so a PATH lookup can run it.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            // Puts the folder first on PATH for this process and the processes it starts, so
            // xdg-open resolves to the script; Dispose restores the old PATH.
            Environment.SetEnvironmentVariable("PATH", _directory + Path.PathSeparator + _oldPath);
        }

        public string OpenedFile { get { return Path.Combine(_directory, "opened.txt"); } }

        /// <summary>Waits a little for xdg-open to write, then gives every target it was handed.</summary>
        public string[] Opened()
        {
            // Waits up to 2 s (100 tries of 20 ms) for the first write only; lines appended later
            // are not waited for.
            for (int i = 0; i < 100 && !File.Exists(OpenedFile); i++) Thread.Sleep(20);
            return File.Exists(OpenedFile) ? File.ReadAllLines(OpenedFile) : new string[0];
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _oldPath);
            try { Directory.Delete(_directory, true); } catch (IOException) { }
        }
    }
}
