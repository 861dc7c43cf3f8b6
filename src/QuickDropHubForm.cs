/*
 * A Windows Forms window for sending files and short texts to a room through a WebSocketService,
 * with a history of items sent and received. The constructor stores the service, config and
 * settings callback, builds every control, and only then subscribes to the service's events. Those
 * events are marshalled onto the UI thread with BeginInvoke before any control is touched. The
 * historyItems list and the historyList rows are kept in step, both newest-first, so a row's index
 * finds its HistoryItem. A user close hides the window instead of disposing it, so it can be shown
 * again with its event handlers still attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriveVio
{
    public class QuickDropHubForm : Form
    {
        private WebSocketService wsService;
        private Config config;
        private Action onOpenSettings;
        
        private Label lblStatus;
        private Panel dropPanel;
        private Label lblDropHint;
        private Label lblSendStatus;
        private Button btnBrowseFile;
        private TextBox txtQuickSend;
        private Button btnSendText;
        private ListView historyList;
        private PictureBox logoBox;
        /// <summary>
        /// Parallel to historyList.Items: both get new entries at index 0 and are cleared together,
        /// so index i in one matches index i in the other. The double-click handler depends on this
        /// to find the item behind a row.
        /// </summary>
        private List<HistoryItem> historyItems = new List<HistoryItem>();

        public QuickDropHubForm(WebSocketService ws, Config cfg, Action openSettingsAction)
        {
            this.wsService = ws;
            this.config = cfg;
            this.onOpenSettings = openSettingsAction;
            
            // InitializeUI must run before WireEvents, because the event handlers write to
            // lblStatus and historyList. InitializeUI also reads wsService.IsConnected and
            // config.RoomId, so ws and cfg must not be null.
            InitializeUI();
            WireEvents();
        }

        // Helper to load embedded App Icon
        public static Icon GetAppIcon()
        {
            // Three sources are tried in order: app.ico beside the executable, the embedded
            // resource, then the executable's own associated icon. Any exception gives null, which
            // callers must check.
            try
            {
                // 1. Try local dev version path first
                string localIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(localIconPath))
                {
                    // Asks the .ico for its 48x48 image; if the file has no exact match, Icon
                    // picks the closest size.
                    return new Icon(localIconPath, 48, 48);
                }

                // 2. Try embedded resource
                var assembly = typeof(QuickDropHubForm).Assembly;
                // The manifest resource name is the default namespace plus the file name; a
                // missing resource gives null rather than an exception.
                Stream stream = assembly.GetManifestResourceStream("BriveVio.app.ico");
                if (stream != null)
                {
                    return new Icon(stream, 48, 48);
                }

                // 3. Fallback to extracting from executable itself
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }
            return null;
        }

        // Helper to load embedded logo image
        public static Image GetAppLogoImage()
        {
            // The order is the reverse of GetAppIcon: the embedded logo comes first, and
            // icons/logo.png on disk is only a fallback. Any failure returns null.
            try
            {
                var assembly = typeof(QuickDropHubForm).Assembly;
                Stream stream = assembly.GetManifestResourceStream("BriveVio.logo.png");
                if (stream != null)
                {
                    // The stream is not disposed here, and Image.FromStream needs its stream to
                    // stay open for as long as the image is used.
                    return Image.FromStream(stream);
                }

                string localLogoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons", "logo.png");
                if (File.Exists(localLogoPath))
                {
                    // Image.FromFile keeps the file locked for as long as the returned image is
                    // alive.
                    return Image.FromFile(localLogoPath);
                }
            }
            catch
            {
            }
            return null;
        }

        private void InitializeUI()
        {
            // Apply dynamic application icon
            Icon appIcon = GetAppIcon();
            // The null check is needed because GetAppIcon swallows every failure and returns null;
            // the form then keeps its default icon.
            if (appIcon != null)
            {
                this.Icon = appIcon;
            }

            this.ShowInTaskbar = true; // Keep visible in taskbar as a standard advanced tool panel
            this.Text = "CK Share • Desktop Mesh & QuickDrop Hub";
            this.Size = new Size(580, 680);
            this.MinimumSize = new Size(500, 550);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(12, 14, 26);
            this.ForeColor = Color.FromArgb(235, 240, 255);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Header Panel
            Panel headerPanel = new Panel()
            {
                Dock = DockStyle.Top,
                Height = 70,
                BackColor = Color.FromArgb(18, 22, 38),
                Padding = new Padding(16, 12, 16, 12)
            };

            // Logo Image
            logoBox = new PictureBox()
            {
                Location = new Point(14, 12),
                Size = new Size(46, 46),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            Image logoImg = GetAppLogoImage();
            if (logoImg != null)
            {
                logoBox.Image = logoImg;
            }
            headerPanel.Controls.Add(logoBox);

            // App Title
            Label lblTitle = new Label()
            {
                Text = "⚡ CK Share Mesh",
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 240, 255),
                Location = new Point(66, 12),
                AutoSize = true
            };
            headerPanel.Controls.Add(lblTitle);

            // The initial text reflects the connection state at construction time only. Later
            // changes arrive through OnConnectionStatusChanged, wired in WireEvents.
            this.lblStatus = new Label()
            {
                Text = wsService.IsConnected ? "🟢 Connected • Room: " + config.RoomId : "🔴 Disconnected",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = wsService.IsConnected ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113),
                Location = new Point(68, 38),
                AutoSize = true
            };
            headerPanel.Controls.Add(lblStatus);

            // Received Files folder button
            Button btnDl = new Button()
            {
                Text = "📂 Received Files",
                Location = new Point(340, 18),
                Size = new Size(115, 32),
                BackColor = Color.FromArgb(30, 36, 60),
                ForeColor = Color.FromArgb(200, 225, 255),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnDl.FlatAppearance.BorderSize = 0;
            btnDl.Click += (s, e) => OpenDownloadsFolder();
            headerPanel.Controls.Add(btnDl);

            // Settings button
            Button btnSettings = new Button()
            {
                Text = "⚙️ Settings",
                Location = new Point(462, 18),
                Size = new Size(90, 32),
                BackColor = Color.FromArgb(30, 36, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnSettings.FlatAppearance.BorderSize = 0;
            // The callback may be null, in which case the Settings button does nothing.
            btnSettings.Click += (s, e) => {
                if (onOpenSettings != null) onOpenSettings();
            };
            headerPanel.Controls.Add(btnSettings);

            this.Controls.Add(headerPanel);

            // Main content
            Panel mainPanel = new Panel()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                AutoScroll = true
            };

            // Drag & Drop zone
            dropPanel = new Panel()
            {
                Location = new Point(16, 85),
                Size = new Size(530, 130),
                BackColor = Color.FromArgb(16, 20, 36),
                AllowDrop = true,
                Cursor = Cursors.Hand
            };
            // The dashed border is inset by 2 px and shrunk by 5 so the 2 px pen stays inside the
            // client area. For the 530x130 panel, it draws a rectangle at (2,2) sized 525x125.
            dropPanel.Paint += (s, e) => {
                using (Pen borderPen = new Pen(Color.FromArgb(0, 240, 255), 2.0f))
                {
                    borderPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    e.Graphics.DrawRectangle(borderPen, 2, 2, dropPanel.Width - 5, dropPanel.Height - 5);
                }
            };

            dropPanel.DragEnter += (s, e) => {
                // Only file drops get the Copy effect and the highlight. For other data the Effect
                // stays None, so Windows refuses the drop and DragDrop never fires.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effect = DragDropEffects.Copy;
                    dropPanel.BackColor = Color.FromArgb(25, 35, 65);
                }
            };
            dropPanel.DragLeave += (s, e) => {
                dropPanel.BackColor = Color.FromArgb(16, 20, 36);
            };
            // Both DragLeave and DragDrop restore the idle background, because a completed drop
            // does not raise DragLeave.
            dropPanel.DragDrop += async (s, e) => {
                dropPanel.BackColor = Color.FromArgb(16, 20, 36);
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first dropped file is sent; any others in the drop are ignored. The
                    // async lambda is an async void handler, so it relies on SendFileDirectly
                    // catching its own exceptions.
                    await SendFileDirectly(files[0]);
                }
            };

            // The 15 MB figure appears only in this text; this form itself never checks file size.
            lblDropHint = new Label()
            {
                Text = "📥 Drag and drop ANY file here to send instantly to Android / PC mesh\n(Images, documents, PDFs, zip, up to 15 MB)",
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(20, 20),
                Size = new Size(490, 45),
                ForeColor = Color.FromArgb(180, 200, 230),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular)
            };
            dropPanel.Controls.Add(lblDropHint);

            btnBrowseFile = new Button()
            {
                Text = "📂 Select File to Send...",
                Location = new Point(185, 75),
                Size = new Size(160, 32),
                BackColor = Color.FromArgb(0, 160, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnBrowseFile.FlatAppearance.BorderSize = 0;
            btnBrowseFile.Click += (s, e) => BrowseAndSendFile();
            dropPanel.Controls.Add(btnBrowseFile);

            mainPanel.Controls.Add(dropPanel);

            // Send Status Label
            lblSendStatus = new Label()
            {
                Text = "",
                Location = new Point(16, 220),
                Size = new Size(530, 20),
                ForeColor = Color.FromArgb(0, 240, 255),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
            };
            mainPanel.Controls.Add(lblSendStatus);

            // Quick Text Send
            Label lblQuickText = new Label()
            {
                Text = "⚡ Quick Message or Link Broadcast:",
                Location = new Point(16, 245),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 210, 235)
            };
            mainPanel.Controls.Add(lblQuickText);

            txtQuickSend = new TextBox()
            {
                Location = new Point(16, 268),
                Size = new Size(410, 28),
                BackColor = Color.FromArgb(24, 28, 48),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };
            txtQuickSend.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress stops the Enter key from also being processed by the text
                    // box after the send.
                    e.SuppressKeyPress = true;
                    SendQuickText();
                }
            };
            mainPanel.Controls.Add(txtQuickSend);

            btnSendText = new Button()
            {
                Text = "Broadcast",
                Location = new Point(434, 267),
                Size = new Size(112, 30),
                BackColor = Color.FromArgb(112, 0, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSendText.FlatAppearance.BorderSize = 0;
            btnSendText.Click += (s, e) => SendQuickText();
            mainPanel.Controls.Add(btnSendText);

            // History Section
            Label lblHistory = new Label()
            {
                Text = "📋 Live Activity & Received Files History:",
                Location = new Point(16, 310),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(200, 210, 235)
            };
            mainPanel.Controls.Add(lblHistory);

            Button btnClear = new Button()
            {
                Text = "Clear",
                Location = new Point(480, 305),
                Size = new Size(66, 24),
                BackColor = Color.FromArgb(28, 32, 50),
                ForeColor = Color.FromArgb(160, 170, 190),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Regular)
            };
            btnClear.FlatAppearance.BorderSize = 0;
            btnClear.Click += (s, e) => {
                // Both collections are cleared together so the row-to-item index mapping stays
                // valid.
                historyItems.Clear();
                historyList.Items.Clear();
            };
            mainPanel.Controls.Add(btnClear);

            historyList = new ListView()
            {
                Location = new Point(16, 335),
                Size = new Size(530, 275),
                BackColor = Color.FromArgb(16, 20, 36),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                View = View.Details,
                FullRowSelect = true,
                Font = new Font("Segoe UI", 9f)
            };
            historyList.Columns.Add("Type", 60);
            historyList.Columns.Add("Content / File", 280);
            historyList.Columns.Add("From", 100);
            historyList.Columns.Add("Time", 75);

            historyList.DoubleClick += (s, e) => {
                if (historyList.SelectedIndices.Count > 0)
                {
                    int idx = historyList.SelectedIndices[0];
                    // The bounds check guards the lookup into historyItems if the two collections
                    // ever differ in length.
                    if (idx >= 0 && idx < historyItems.Count)
                    {
                        HistoryItem item = historyItems[idx];
                        // For file and image items, Content holds a local path. For text items,
                        // Content holds the full text rather than the 40-character title shown in
                        // the row.
                        if (item.Type == "file" || item.Type == "image")
                        {
                            // Explorer is opened only if the file still exists, so a moved or
                            // deleted file gives no response.
                            if (File.Exists(item.Content))
                            {
                                // "/select," makes Explorer open the containing folder with the
                                // file highlighted. The quotes keep paths with spaces together as
                                // one argument.
                                Process.Start("explorer.exe", "/select,\"" + item.Content + "\"");
                            }
                        }
                        else
                        {
                            Clipboard.SetText(item.Content);
                            MessageBox.Show("Copied to clipboard!", "CK Share", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            };

            mainPanel.Controls.Add(historyList);

            this.Controls.Add(mainPanel);
        }

        private void WireEvents()
        {
            // The service may raise its events from a non-UI thread. BeginInvoke queues each
            // update onto the form's thread without blocking the caller.
            wsService.OnConnectionStatusChanged += (isConnected, message) => {
                this.BeginInvoke(new Action(() => {
                    // When disconnected, the service's message replaces the generic "Disconnected"
                    // text.
                    lblStatus.Text = isConnected ? "🟢 Connected • Room: " + config.RoomId : "🔴 " + message;
                    lblStatus.ForeColor = isConnected ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113);
                }));
            };

            wsService.OnClipReceived += (text, sender) => {
                this.BeginInvoke(new Action(() => {
                    // The title is cut to 40 characters plus "...": a 50-character text shows its
                    // first 40 characters and an ellipsis, while Content keeps the whole text for
                    // copying.
                    AddHistoryItem("text", text, text.Length > 40 ? text.Substring(0, 40) + "..." : text, sender);
                }));
            };

            wsService.OnFileReceived += (filePath, fileName, sender, mime) => {
                this.BeginInvoke(new Action(() => {
                    // Only the MIME prefix decides between image and file; both are listed in cyan
                    // and opened in Explorer on double-click.
                    string type = mime.StartsWith("image/") ? "image" : "file";
                    AddHistoryItem(type, filePath, fileName, sender);
                }));
            };
        }

        /// <summary>
        /// Public, but it touches historyList, so it must run on the UI thread; WireEvents reaches
        /// it only through BeginInvoke. Both inserts go to index 0, giving newest-first order and
        /// keeping indexes aligned. Any type other than file or image is labelled Text, and the
        /// time is the local clock in 24-hour HH:mm:ss.
        /// </summary>
        public void AddHistoryItem(string type, string content, string title, string sender)
        {
            HistoryItem item = new HistoryItem()
            {
                Type = type,
                Content = content,
                Title = title,
                Sender = sender,
                Time = DateTime.Now
            };
            historyItems.Insert(0, item);

            ListViewItem lvItem = new ListViewItem(type == "file" ? "📁 File" : (type == "image" ? "🖼️ Image" : "📋 Text"));
            lvItem.SubItems.Add(title);
            lvItem.SubItems.Add(sender);
            lvItem.SubItems.Add(item.Time.ToString("HH:mm:ss"));
            if (type == "file" || type == "image")
            {
                lvItem.ForeColor = Color.FromArgb(0, 240, 255);
            }
            historyList.Items.Insert(0, lvItem);
        }

        /// <summary>
        /// This is async void because a click handler calls it. The await sits inside the using
        /// block, so the dialog is disposed only after the send has finished.
        /// </summary>
        private async void BrowseAndSendFile()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select File to Send over CK Share Mesh";
                // "All Files" is listed first, so it is the filter selected by default.
                ofd.Filter = "All Files (*.*)|*.*|Images (*.png;*.jpg;*.gif;*.webp)|*.png;*.jpg;*.gif;*.webp|Documents (*.pdf;*.txt;*.docx)|*.pdf;*.txt;*.docx";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    await SendFileDirectly(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// Public, so it can be used from outside the form as well as from drag-drop and the file
        /// picker. A false result and exceptions from PushFile end up in the status label rather
        /// than escaping into the async void callers.
        /// </summary>
        public async Task SendFileDirectly(string filePath)
        {
            // Connection is checked before any status text changes. When disconnected, the user
            // gets a warning box and the status label is left as it was.
            if (!wsService.IsConnected)
            {
                MessageBox.Show("Please connect to a room first in Settings!", "CK Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                string fileName = Path.GetFileName(filePath);
                // The status is set before the await. The await then resumes on the WinForms
                // synchronization context, which makes the label updates after it run on the UI
                // thread.
                lblSendStatus.Text = "⏳ Encrypting & Sending " + fileName + "...";
                lblSendStatus.ForeColor = Color.FromArgb(0, 240, 255);

                bool success = await wsService.PushFile(filePath);
                if (success)
                {
                    lblSendStatus.Text = "✅ Sent '" + fileName + "' to room mesh!";
                    lblSendStatus.ForeColor = Color.FromArgb(52, 211, 153);
                    // A sent file is recorded with its local path, so double-clicking the row
                    // reveals the original file. The title gets the suffix " (Sent)" and the
                    // sender is "This PC".
                    AddHistoryItem("file", filePath, fileName + " (Sent)", "This PC");
                }
                else
                {
                    lblSendStatus.Text = "❌ Send failed: '" + fileName + "' was not sent.";
                    lblSendStatus.ForeColor = Color.FromArgb(248, 113, 113);
                }
            }
            catch (Exception ex)
            {
                lblSendStatus.Text = "❌ Send failed: " + ex.Message;
                lblSendStatus.ForeColor = Color.FromArgb(248, 113, 113);
            }
        }

        private void SendQuickText()
        {
            // The text is trimmed first, so input made only of whitespace is ignored silently,
            // even when disconnected.
            string text = txtQuickSend.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            if (!wsService.IsConnected)
            {
                MessageBox.Show("Please connect to a room first in Settings!", "CK Share", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The outcome of PushClip is not inspected here. The history entry and success message
            // follow as soon as the call returns.
            wsService.PushClip(text);
            // The box is cleared after sending, while the history entry uses the local copy of the
            // trimmed text.
            txtQuickSend.Clear();
            AddHistoryItem("text", text, text.Length > 40 ? text.Substring(0, 40) + "..." : text, "This PC");
            
            lblSendStatus.Text = "✅ Text broadcasted to all connected devices!";
            lblSendStatus.ForeColor = Color.FromArgb(52, 211, 153);
        }

        private void OpenDownloadsFolder()
        {
            // The folder is <user profile>\Downloads\CK_Share. CreateDirectory does nothing if it
            // already exists, and creating it first means Explorer always has a real folder to
            // open.
            string downloadsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CK_Share");
            Directory.CreateDirectory(downloadsDir);
            Process.Start("explorer.exe", downloadsDir);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Clicking the close button only hides the window, so the same instance can be shown
            // again with its history intact. Other close reasons, such as application exit or
            // Windows shutdown, go through the normal closing path.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                base.OnFormClosing(e);
            }
        }
    }
}
