using System;
using System.Windows.Forms;

namespace BriveVio
{
    /// <summary>
    /// The tray program: creates the settings, the relay service, the hidden clipboard window, the
    /// LAN mesh and the QuickDrop hub, and joins their events. Runs on the UI thread.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private Config config;
        private ClipboardListener clipboardListener;
        private WebSocketService wsService;
        private CKFlowUdpMesh flowMesh;
        private QuickDropHubForm hubForm;
        private NotifyIcon trayIcon;
        private ToolStripMenuItem pauseItem;

        private string connectionStatus = "Disconnected";
        private int roomDevices;
        private int lanPeers;

        public TrayApplicationContext()
        {
            this.config = Config.Load();
            this.clipboardListener = new ClipboardListener();
            this.wsService = new WebSocketService();
            this.flowMesh = new CKFlowUdpMesh();
            this.hubForm = new QuickDropHubForm(wsService, config, OpenSettings);
            // The hub's handlers BeginInvoke from the services' threads, so its handle must exist
            // before the first connection event, even while the hub has never been shown.
            _ = hubForm.Handle;

            this.pauseItem = new ToolStripMenuItem("Pause Sync", null, (s, e) => TogglePause());
            pauseItem.Checked = config.PauseSync;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open QuickDrop Hub", null, (s, e) => ShowHub());
            menu.Items.Add("Settings", null, (s, e) => OpenSettings());
            menu.Items.Add(pauseItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitApplication());

            this.trayIcon = new NotifyIcon()
            {
                Icon = QuickDropHubForm.GetAppIcon(),
                ContextMenuStrip = menu,
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => ShowHub();
            UpdateTooltip();

            clipboardListener.OnClipboardChanged += (text) => {
                if (!config.PauseSync) wsService.PushClip(text);
            };
            clipboardListener.OnShowWindowRequested += OpenSettings;
            wsService.OnClipReceived += (text, sender) => {
                if (!config.PauseSync) clipboardListener.SetClipboardSafely(text);
            };
            wsService.OnConnectionStatusChanged += (isConnected, message) => {
                hubForm.BeginInvoke(new Action(() => { connectionStatus = message; UpdateTooltip(); }));
            };
            wsService.OnPeersCountChanged += (count) => {
                hubForm.BeginInvoke(new Action(() => { roomDevices = count; UpdateTooltip(); }));
            };
            flowMesh.OnPeersUpdated += (peers) => {
                hubForm.BeginInvoke(new Action(() => { lanPeers = peers.Count; UpdateTooltip(); }));
            };

            if (string.IsNullOrEmpty(config.RoomId) || string.IsNullOrEmpty(config.AccessCode))
            {
                // Opened once the message loop runs, so the tray icon is already there.
                hubForm.BeginInvoke(new Action(OpenSettings));
            }
            else
            {
                Connect();
            }
        }

        private void Connect()
        {
            wsService.Connect(config.RoomId, config.AccessCode, config.RelayUrl);
            flowMesh.Start(config.RoomId, config.AccessCode);
        }

        private void UpdateTooltip()
        {
            string text = "CK Share • " + connectionStatus + " • " + roomDevices + " devices • " + lanPeers + " LAN";
            // Windows refuses tray tooltips over 63 characters.
            trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void ShowHub()
        {
            hubForm.Show();
            hubForm.WindowState = FormWindowState.Normal;
            hubForm.Activate();
        }

        private void OpenSettings()
        {
            using (SettingsDialog dialog = new SettingsDialog(config))
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                config.RoomId = dialog.RoomId;
                config.AccessCode = dialog.AccessCode;
                config.RelayUrl = dialog.RelayUrl;
                config.AutoStart = dialog.AutoStart;
                config.Save();
            }
            Connect();
        }

        private void TogglePause()
        {
            config.PauseSync = !config.PauseSync;
            pauseItem.Checked = config.PauseSync;
            config.Save();
        }

        private void ExitApplication()
        {
            try
            {
                clipboardListener.Dispose();
            }
            catch (InvalidCastException)
            {
                // Mono's X11 driver throws here when it destroys a window that is not a Control's;
                // the listener is already unregistered by then, and exit goes on.
            }
            wsService.Dispose();
            flowMesh.Dispose();
            trayIcon.Visible = false;
            Application.Exit();
        }
    }
}
