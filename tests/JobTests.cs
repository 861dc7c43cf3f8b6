/*
 * Runs each job of the tray program end to end against the shared application, the relay and a
 * second device in the room, using the X clipboard through xclip, a second launch under Mono, the
 * registry, and a UDP peer on a loopback address. Tests run in the order written and share state:
 * the settings test returns to ROOM-A, the pause test unpauses in a finally, and Exit comes last
 * because it ends the program. Waits poll with timeouts, and fixed sleeps stand where something
 * must be shown not to happen.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BriveVio.Tests
{
    /// <summary>One test a job of the program, through the running tray application.</summary>
    [Collection("App")]
    [TestCaseOrderer("BriveVio.Tests.InDeclarationOrder", "BriveVio.Tests")]
    public class JobTests
    {
        private readonly AppFixture f;

        public JobTests(AppFixture fixture)
        {
            f = fixture;
        }

        private static string Unique(string prefix)
        {
            // Eight hex digits of a new GUID, so a value cannot match one left by an earlier test.
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void StartShowsTrayMenuAndConnectsToTheSavedRoom()
        {
            Assert.True(f.TrayIcon.Visible);
            Assert.NotNull(f.TrayIcon.Icon);
            // The separator's text is empty.
            Assert.Equal(new[] { "Open QuickDrop Hub", "Settings", "Pause Sync", "", "Exit" },
                f.TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            Assert.Contains("Connected • Room: ROOM-A", f.Status("lblStatus"));
            // Two devices are this program and the fixture's peer; the tooltip is updated by a
            // posted call, so it is polled.
            AppFixture.WaitFor(() => f.OnUi(() => f.TrayIcon.Text).Contains("2 devices"));
        }

        [Fact]
        public void SecondLaunchOpensSettingsInTheRunningCopyAndExits()
        {
            // The second copy finds the running copy's hidden window, posts to it and returns
            // without printing, so its output must be empty.
            Assert.Equal("", AppFixture.Run("mono", "\"" + typeof(TrayApplicationContext).Assembly.Location + "\""));
            SettingsDialog dialog = f.WaitForSettings();
            // Cancel closes the dialog so the next test finds no Settings form open.
            f.Press(dialog, "btnCancel");
        }

        [Fact]
        public void SettingsSaveStoresAndReconnectsCancelChangesNothing()
        {
            // Makes sure the Run key exists, so RunEntry can open it.
            using (Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")) { }
            // The spaced, lower-case room must come back trimmed and upper-case.
            SaveSettings(" room-b ", true);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\PrideVan"))
            {
                Assert.Equal("ROOM-B", key.GetValue("RoomId"));
                // AutoStart is kept as a DWORD 1.
                Assert.Equal(1, key.GetValue("AutoStart"));
            }
            // With AutoStart on, the Run value holds the quoted path of the program.
            Assert.Equal("\"" + typeof(TrayApplicationContext).Assembly.Location + "\"", RunEntry());
            AppFixture.WaitFor(() => f.Status("lblStatus").Contains("Connected • Room: ROOM-B"));
            // Once this program has moved to ROOM-B, the peer is alone in ROOM-A.
            AppFixture.WaitFor(() => f.PeerDevices == 1);
            string elsewhere = Unique("other-room");
            f.Peer.PushClip(elsewhere);
            // Nothing signals that a clip was not delivered, so the test waits a fixed two
            // seconds.
            Thread.Sleep(2000);
            Assert.DoesNotContain(f.History(), h => h.Content == elsewhere);

            SettingsDialog dialog = OpenSettingsFromTray();
            f.OnUi(() => AppFixture.Field<TextBox>(dialog, "txtRoomId").Text = "ROOM-C");
            // Cancel must not apply the room typed into the dialog.
            f.Press(dialog, "btnCancel");
            Assert.Equal("ROOM-B", f.Config.RoomId);

            // Back to ROOM-A with AutoStart off, which must remove the Run value; the wait lets
            // later tests start connected with two devices.
            SaveSettings(AppFixture.Room, false);
            Assert.Null(RunEntry());
            AppFixture.WaitFor(() => f.Service.IsConnected && f.Status("lblStatus").Contains("Room: ROOM-A") && f.PeerDevices == 2);
        }

        /// <summary>The dialog is modal, so the click is posted to the UI thread, not waited for.</summary>
        private SettingsDialog OpenSettingsFromTray()
        {
            f.Hub.BeginInvoke(new Action(() => f.MenuItem("Settings").PerformClick()));
            return f.WaitForSettings();
        }

        private void SaveSettings(string room, bool autoStart)
        {
            SettingsDialog dialog = OpenSettingsFromTray();
            f.OnUi(() =>
            {
                AppFixture.Field<TextBox>(dialog, "txtRoomId").Text = room;
                AppFixture.Field<CheckBox>(dialog, "chkAutoStart").Checked = autoStart;
            });
            f.Press(dialog, "btnSave");
        }

        private static object RunEntry()
        {
            // The Run key exists here because the settings test creates it; the result is null
            // when the value is absent.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                return key.GetValue("BriveVio");
            }
        }

        [Fact]
        public void TextCopiedInXReachesTheRoom()
        {
            string text = Unique("out");
            // xclip takes the X clipboard; the listener sees the change and the peer should get
            // the text within 10 seconds.
            AppFixture.CopyInX(text);
            string received;
            Assert.True(f.PeerClips.TryTake(out received, 10000));
            Assert.Equal(text, received);
        }

        [Fact]
        public void TextFromTheRoomLandsOnTheClipboardAndInHistoryWithoutEcho()
        {
            string text = Unique("in");
            f.Peer.PushClip(text);
            // The text arrives by the relay and is written to the clipboard, which xclip reads
            // back.
            AppFixture.WaitFor(() => AppFixture.XClipboard() == text);
            AppFixture.WaitFor(() => f.History().Any(h => h.Type == "text" && h.Content == text));
            string echo;
            // The write raises a clipboard change of its own; within 2.5 seconds the peer must get
            // nothing back.
            Assert.False(f.PeerClips.TryTake(out echo, 2500), "own clipboard write sent back: " + echo);
        }

        [Fact]
        public void PauseSyncFromTheTrayStopsBothDirectionsAndIsSaved()
        {
            // Invoke is enough here, since toggling opens no dialog.
            f.OnUi(() => f.MenuItem("Pause Sync").PerformClick());
            try
            {
                Assert.True(f.Config.PauseSync);
                Assert.True(((ToolStripMenuItem)f.MenuItem("Pause Sync")).Checked);
                // Load reads the registry, so this proves the flag was saved, not only set.
                Assert.True(Config.Load().PauseSync);

                string local = Unique("paused-out");
                AppFixture.CopyInX(local);
                f.Peer.PushClip(Unique("paused-in"));
                string received;
                // For 3 seconds the local copy must not reach the peer.
                Assert.False(f.PeerClips.TryTake(out received, 3000));
                // The peer's push must not have replaced the local copy either.
                Assert.Equal(local, AppFixture.XClipboard());
            }
            finally
            {
                // Unpaused even when an assertion fails, so later tests still sync.
                f.OnUi(() => f.MenuItem("Pause Sync").PerformClick());
            }
            Assert.False(Config.Load().PauseSync);
        }

        [Fact]
        public async Task HubSendsAFileAndShowsWhyOneOver15MBOrGoneFails()
        {
            string path = Path.Combine(Path.GetTempPath(), Unique("send") + ".bin");
            byte[] bytes = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(path, bytes);
            // OnUi returns the Task started on the UI thread; awaiting it here leaves the UI
            // thread free to run the rest of the send.
            await f.OnUi(() => f.Hub.SendFileDirectly(path));
            string saved;
            Assert.True(f.PeerFiles.TryTake(out saved, 10000));
            // The peer saves under the received folder with the same file name.
            Assert.Equal(Path.Combine(AppFixture.ReceivedDir, Path.GetFileName(path)), saved);
            Assert.Equal(bytes, File.ReadAllBytes(saved));
            Assert.Contains(f.History(), h => h.Content == path && h.Title == Path.GetFileName(path) + " (Sent)");

            string big = Path.Combine(Path.GetTempPath(), Unique("big") + ".bin");
            // SetLength gives 15 × 1024 × 1024 + 1 = 15,728,641 bytes, one byte over the limit,
            // without writing data.
            using (FileStream stream = File.Create(big)) stream.SetLength(15 * 1024 * 1024 + 1);
            await f.OnUi(() => f.Hub.SendFileDirectly(big));
            // The hub reports the limit in its status label rather than throwing.
            Assert.Equal("❌ Send failed: File size exceeds 15 MB direct transfer limit.", f.Status("lblSendStatus"));

            // A file gone before it is read is not sent, and the label says so.
            File.Delete(big);
            await f.OnUi(() => f.Hub.SendFileDirectly(big));
            // Only the start of the message is fixed for a missing file.
            Assert.StartsWith("❌ Send failed", f.Status("lblSendStatus"));
        }

        [Fact]
        public async Task FileFromTheRoomIsSavedAndListed()
        {
            // Just under the hub's 15 MB limit: the whole envelope must cross the relay intact.
            string path = Path.Combine(Path.GetTempPath(), Unique("photo") + ".png");
            // 15,000,000 bytes is 728,640 under 15 × 1024 × 1024; random content makes the byte
            // comparison meaningful.
            byte[] bytes = new byte[15000000];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            // PushFile reports whether the push went out.
            Assert.True(await f.Peer.PushFile(path));
            string saved = Path.Combine(AppFixture.ReceivedDir, Path.GetFileName(path));
            // A .png arrives as an "image" row whose content is the saved path.
            AppFixture.WaitFor(() => f.History().Any(h => h.Type == "image" && h.Content == saved));
            Assert.Equal(bytes, File.ReadAllBytes(saved));
        }

        [Fact]
        public void QuickTextIsBroadcastAndBlankTextSendsNothing()
        {
            string text = Unique("quick");
            TextBox box = AppFixture.Field<TextBox>(f.Hub, "txtQuickSend");
            Button send = AppFixture.Field<Button>(f.Hub, "btnSendText");
            // All in one UI call: open the hub, type text with spaces around it, press Send.
            f.OnUi(() => { f.MenuItem("Open QuickDrop Hub").PerformClick(); box.Text = "  " + text + " "; send.PerformClick(); });
            string received;
            Assert.True(f.PeerClips.TryTake(out received, 10000));
            // The peer gets the text without the spaces.
            Assert.Equal(text, received);
            // The newest row is first, and one sent from here shows "This PC".
            Assert.Equal("This PC", f.History()[0].Sender);

            int rows = f.History().Count;
            // Spaces alone: nothing goes out within 2 seconds and no row is added.
            f.OnUi(() => { box.Text = "   "; send.PerformClick(); });
            Assert.False(f.PeerClips.TryTake(out received, 2000));
            Assert.Equal(rows, f.History().Count);
        }

        [Fact]
        public void HistoryDoubleClickRevealsAFileCopiesTextAndClearEmptiesIt()
        {
            string path = Path.Combine(Path.GetTempPath(), Unique("reveal") + ".txt");
            File.WriteAllText(path, "x");
            ListView list = AppFixture.Field<ListView>(f.Hub, "historyList");
            // DoubleClick has no public trigger, so the protected OnDoubleClick is called by
            // reflection after selecting the top row, the newest.
            Action doubleClickTopRow = () =>
            {
                list.Items[0].Selected = true;
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(list, new object[] { EventArgs.Empty });
            };
            f.ExpectExplorer(() =>
            {
                f.MenuItem("Open QuickDrop Hub").PerformClick();
                // Added on the UI thread inside ExpectExplorer, so explorer.exe is started while
                // standard output goes to the log.
                f.Hub.AddHistoryItem("file", path, Path.GetFileName(path), "This PC");
                doubleClickTopRow();
            }, "explorer.exe: select " + path);

            // A text row goes to the clipboard, then a modal "Copied to clipboard!" box, read for a second.
            string text = Unique("row");
            f.OnUi(() => f.Hub.AddHistoryItem("text", text, text, "PC (vm)"));
            // Posted, not invoked, since the message box blocks its caller until closed.
            f.Hub.BeginInvoke(doubleClickTopRow);
            Form box = f.WaitForForm(form => form.Text == "CK Share");
            Thread.Sleep(1000);
            f.OnUi(() => box.Close());
            AppFixture.WaitFor(() => AppFixture.XClipboard() == text);
            // A second more shows that closing the box did not end the program's message loop.
            Thread.Sleep(1000);
            Assert.True(f.UiThread.IsAlive);

            // Clear must empty both the stored history and the list on screen.
            f.OnUi(() => ClickButton("Clear"));
            Assert.Empty(f.History());
            Assert.Equal(0, f.OnUi(() => list.Items.Count));
        }

        [Fact]
        public void ReceivedFilesButtonOpensTheFolder()
        {
            // The button must start explorer.exe on the received folder.
            f.ExpectExplorer(() => ClickButton("📂 Received Files"), "explorer.exe: open " + AppFixture.ReceivedDir);
        }

        private void ClickButton(string text)
        {
            f.MenuItem("Open QuickDrop Hub").PerformClick();
            // Looks only at the controls inside the hub's direct children; a button placed deeper
            // or directly on the form is not found and First throws.
            Control[] all = f.Hub.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).ToArray();
            ((Button)all.First(c => c is Button && c.Text == text)).PerformClick();
        }

        [Fact]
        public async Task MeshFindsAPeerOfTheRoomByHeartbeatSendsToItAndDropsItWhenSilent()
        {
            // A peer as a mesh is: heartbeats from an unbound sender, a listener on FLOW_PORT at its own address.
            var peerAddress = IPAddress.Parse("127.0.0.2");
            using (var peer = new UdpClient(new IPEndPoint(peerAddress, 0)))
            using (var peerListener = new UdpClient())
            {
                peerListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                peerListener.Client.Bind(new IPEndPoint(peerAddress, CKFlowUdpMesh.FLOW_PORT));
                var mesh = new IPEndPoint(IPAddress.Loopback, CKFlowUdpMesh.FLOW_PORT);
                // A heartbeat ends in the HMAC-SHA256 of the packet under the room and its key; one
                // from another room's key is not heard.
                foreach (string[] sender in new[] { new[] { Environment.MachineName, AppFixture.Key }, new[] { "STRANGER-PC", "other-key" }, new[] { "PEER-PC", AppFixture.Key } })
                {
                    byte[] packet = new FlowPacket { Type = FlowPacketType.Heartbeat, MachineName = sender[0] }.Serialize();
                    // For valid senders the HMAC key is the UTF-8 of "ROOM-A\nkey-A"; the 32-byte
                    // digest goes after the packet.
                    byte[] beat = packet.Concat(new HMACSHA256(Encoding.UTF8.GetBytes(AppFixture.Room + "\n" + sender[1])).ComputeHash(packet)).ToArray();
                    peer.Send(beat, beat.Length, mesh);
                }
                FlowPeerInfo found;
                AppFixture.WaitFor(() => f.Mesh.TryGetPeer("PEER-PC", out found));
                // A heartbeat carrying this machine's name and one failing the signature must add
                // no peer.
                Assert.False(f.Mesh.TryGetPeer(Environment.MachineName, out found));
                Assert.False(f.Mesh.TryGetPeer("STRANGER-PC", out found));
                AppFixture.WaitFor(() => f.OnUi(() => f.TrayIcon.Text).Contains("1 LAN"));

                // The mesh sends to the peer's address at FLOW_PORT, where the listener waits.
                f.Mesh.SendPacketTo("PEER-PC", new FlowPacket { Type = FlowPacketType.KeyPress, VkCode = 65 });
                Task<UdpReceiveResult> receive = peerListener.ReceiveAsync();
                // WhenAny with a 5-second delay bounds the wait; Assert.Same checks that the
                // receive finished first.
                Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
                Assert.Equal(65, FlowPacket.Deserialize((await receive).Buffer).VkCode);

                // No more heartbeats are sent, so the peer must drop out within 20 seconds.
                AppFixture.WaitFor(() => !f.Mesh.TryGetPeer("PEER-PC", out found), 20);
                AppFixture.WaitFor(() => f.OnUi(() => f.TrayIcon.Text).Contains("0 LAN"));
            }
        }

        [Fact]
        public void ExitFromTheTrayMenuStopsEverything()
        {
            // Exit disposes the services and ends Application.Run, so the UI thread finishes.
            f.OnUi(() => f.MenuItem("Exit").PerformClick());
            Assert.True(f.UiThread.Join(10000));
            Assert.False(f.TrayIcon.Visible);
            Assert.False(f.Service.IsConnected);
            // The mesh's private _isRunning flag shows it stopped.
            Assert.False(AppFixture.Field<bool>(f.Mesh, "_isRunning"));
        }
    }
}
