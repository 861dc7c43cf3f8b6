/*
 * Starts the tray application once for all JobTests, on its own STA thread with a running message
 * loop, after saving a room so that it connects at once. It also connects a second device to the
 * same room, whose received clips, files and device count the tests read from thread-safe fields.
 * Private parts of the application are reached by field name through reflection, and anything that
 * touches controls is marshalled through the hub's Invoke. Helpers poll for conditions, run xclip
 * and other processes, and catch what a started explorer.exe prints. Tests run one at a time
 * across the assembly, since they share the registry, the clipboard and the UDP port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveVio.Tests
{
    /// <summary>
    /// The tray program as Program.Main runs it, on its own UI thread, with a room saved for the
    /// relay stand-in, and a second device (a WebSocketService) in the same room.
    /// </summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// The room and key saved before start; the mesh test signs its heartbeats with the same
        /// pair.
        /// </summary>
        public const string Room = "ROOM-A";
        public const string Key = "key-A";
        /// <summary>
        /// The relay must listen on RELAY_PORT, or on 8765 when that variable is unset.
        /// </summary>
        public static readonly string RelayUrl = "ws://127.0.0.1:" + (Environment.GetEnvironmentVariable("RELAY_PORT") ?? "8765");
        /// <summary>
        /// Where the tests expect received files to land and the Received Files button to point.
        /// </summary>
        public static readonly string ReceivedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CK_Share");

        /// <summary>
        /// Filled from the application's private fields once it is built; the names passed to Field
        /// must match those fields.
        /// </summary>
        public TrayApplicationContext App;
        public Thread UiThread;
        public QuickDropHubForm Hub;
        public WebSocketService Service;
        public CKFlowUdpMesh Mesh;
        public Config Config;
        public NotifyIcon TrayIcon;
        public readonly WebSocketService Peer = new WebSocketService();
        /// <summary>
        /// Blocking collections let a test wait with TryTake and a timeout for what the peer's
        /// event threads add.
        /// </summary>
        public readonly BlockingCollection<string> PeerClips = new BlockingCollection<string>();
        public readonly BlockingCollection<string> PeerFiles = new BlockingCollection<string>();
        /// <summary>
        /// Written on the peer's event thread and read by polling tests, hence volatile.
        /// </summary>
        public volatile int PeerDevices;

        public AppFixture()
        {
            // Saved first, so the constructor's Config.Load finds a room and key and connects
            // instead of opening Settings.
            new Config { RoomId = Room, AccessCode = Key, RelayUrl = RelayUrl }.Save();
            var started = new ManualResetEventSlim();
            Exception failed = null;
            // The application is built on this thread so that its forms and hidden window belong
            // to the thread that then runs their message loop.
            UiThread = new Thread(() =>
            {
                try { App = new TrayApplicationContext(); }
                catch (Exception e) { failed = e; }
                // Set before Application.Run, which does not return until exit, so the test thread
                // can go on and rethrow any constructor failure instead of waiting forever.
                started.Set();
                if (App != null) Application.Run(App);
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive if Exit was never pressed.
            UiThread.IsBackground = true;
            UiThread.Start();
            started.Wait();
            if (failed != null) throw failed;
            Hub = Field<QuickDropHubForm>(App, "hubForm");
            Service = Field<WebSocketService>(App, "wsService");
            Mesh = Field<CKFlowUdpMesh>(App, "flowMesh");
            Config = Field<Config>(App, "config");
            TrayIcon = Field<NotifyIcon>(App, "trayIcon");

            // Handlers are joined before Connect so no early event is lost.
            Peer.OnClipReceived += (text, sender) => PeerClips.Add(text);
            Peer.OnFileReceived += (path, name, sender, mime) => PeerFiles.Add(path);
            Peer.OnPeersCountChanged += (count) => PeerDevices = count;
            Peer.Connect(Room, Key, RelayUrl);
            // Allows up to 15 seconds for both this program and the peer to reach the relay.
            WaitFor(() => Peer.IsConnected && Service.IsConnected);
        }

        public static T Field<T>(object owner, string name)
        {
            // Only instance fields declared non-public on the object's own runtime type are found;
            // a wrong name gives a null FieldInfo and so a NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public T OnUi<T>(Func<T> func)
        {
            // Invoke runs the delegate on the UI thread and blocks until it returns; it works
            // before the hub is first shown because the application creates the hub's handle at
            // start.
            return (T)Hub.Invoke(func);
        }

        public void OnUi(Action action)
        {
            Hub.Invoke(action);
        }

        public ToolStripItem MenuItem(string text)
        {
            return TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        public List<HistoryItem> History()
        {
            // Copies the list on the UI thread, so the caller enumerates a snapshot while the hub
            // may keep adding rows.
            return OnUi(() => new List<HistoryItem>(Field<List<HistoryItem>>(Hub, "historyItems")));
        }

        public string Status(string label)
        {
            return OnUi(() => Field<Label>(Hub, label).Text);
        }

        /// <summary>Waits for a form, such as a dialog, that the UI thread shows modally.</summary>
        public Form WaitForForm(Func<Form, bool> match)
        {
            Form form = null;
            // Modal dialogs appear in Application.OpenForms while shown; the lambda keeps the last
            // match in form so it can be returned.
            WaitFor(() => (form = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match))) != null);
            return form;
        }

        public SettingsDialog WaitForSettings()
        {
            return (SettingsDialog)WaitForForm(form => form is SettingsDialog);
        }

        public void Press(Form dialog, string button)
        {
            // Clicks on the UI thread, then waits until the dialog is hidden, so a later lookup
            // does not find the same dialog still open.
            OnUi(() => Field<Button>(dialog, button).PerformClick());
            WaitFor(() => OnUi(() => !dialog.Visible));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the first sleep, so one already true returns at
            // once; otherwise it is retried every 100 ms until the limit fails the test with
            // "timed out".
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }

        public static string Run(string file, string arguments, string input = null)
        {
            // With input, standard input is redirected and output is not read; without it, output
            // is captured instead.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = input != null, RedirectStandardOutput = input == null };
            using (Process process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    // Closing standard input gives the child end of input, so a reader such as
                    // xclip can finish.
                    process.StandardInput.Close();
                }
                // Output is read to its end before WaitForExit, so a child that fills the pipe
                // cannot block the wait.
                string output = input == null ? process.StandardOutput.ReadToEnd() : "";
                Assert.True(process.WaitForExit(15000), file + " did not exit");
                return output;
            }
        }

        public static void CopyInX(string text)
        {
            Run("xclip", "-selection clipboard", text);
        }

        public static string XClipboard()
        {
            // timeout caps the read at 5 seconds, so a stuck read ends and WaitFor can try again.
            return Run("timeout", "5 xclip -selection clipboard -o");
        }

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);

        /// <summary>
        /// Runs a UI action that starts explorer.exe while this process's standard output (which
        /// the child inherits) goes to a file, and waits for the stand-in to print the expected line.
        /// </summary>
        public void ExpectExplorer(Action action, string expected)
        {
            string log = Path.GetTempFileName();
            // Keeps a copy of descriptor 1 so standard output can be put back.
            int saved = dup(1);
            using (FileStream file = File.OpenWrite(log))
            {
                // Points descriptor 1 at the log file; a process started during the action
                // inherits it and keeps writing there after the restore.
                dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
                // The finally restores standard output even if the action throws.
                try { OnUi(action); }
                finally { dup2(saved, 1); }
            }
            // Reads the whole log on each poll until the expected line shows up.
            WaitFor(() => File.ReadAllText(log).Contains(expected));
        }

        public void Dispose()
        {
            // Only the peer is closed here; the application's thread is a background thread, and
            // the Exit test stops the application itself.
            Peer.Dispose();
        }
    }

    /// <summary>
    /// One AppFixture is built for this collection and shared by every test class in it.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// Runs the job tests in the order they are written: the History test's own copy to the
    /// clipboard after the clipboard tests (once the UI thread has set it, Mono's clipboard may
    /// not read later changes from the listener's thread), and Exit, which ends the program, last.
    /// </summary>
    public class InDeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Each test is sorted by where its method name stands among JobTests' public methods
            // as reflection lists them; a name not in that list has index -1 and goes first.
            List<string> declared = typeof(JobTests).GetMethods().Select(m => m.Name).ToList();
            return testCases.OrderBy(c => declared.IndexOf(c.TestMethod.Method.Name));
        }
    }
}
