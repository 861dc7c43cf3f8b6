/*
 * Modal dark-themed form prefilled from a Config; the getters read the text boxes live, so values
 * taken after it closes with OK reflect the user's edits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BriveVio
{
    public class SettingsDialog : Form
    {
        private TextBox txtRoomId;
        private TextBox txtAccessCode;
        private TextBox txtRelayUrl;
        private CheckBox chkAutoStart;
        private Button btnSave;
        private Button btnCancel;

        /// <summary>
        /// Trimmed and upper-cased, so " ck-9872 " reads as "CK-9872".
        /// </summary>
        public string RoomId { get { return txtRoomId.Text.Trim().ToUpper(); } }
        public string AccessCode { get { return txtAccessCode.Text.Trim(); } }
        public string RelayUrl { get { return txtRelayUrl.Text.Trim(); } }
        public bool AutoStart { get { return chkAutoStart.Checked; } }

        public SettingsDialog(Config config)
        {
            InitializeComponent(config);
        }

        private void InitializeComponent(Config config)
        {
            try
            {
                System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                if (ico != null) this.Icon = ico;
            }
            catch { }

            this.Text = "CK Share • Desktop Mesh Settings";
            this.Size = new Size(420, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 17, 29);
            this.ForeColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular);

            Label lblHeader = new Label() {
                Text = "⚡ CK Share Universal Mesh",
                Font = new Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 240, 255),
                Location = new Point(24, 18),
                AutoSize = true
            };
            this.Controls.Add(lblHeader);

            Label lblSub = new Label() {
                Text = "Configure zero-knowledge E2EE clipboard synchronization.",
                Font = new Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Regular),
                ForeColor = Color.FromArgb(140, 150, 175),
                Location = new Point(24, 45),
                AutoSize = true
            };
            this.Controls.Add(lblSub);

            // Room ID
            Label lblRoom = new Label() {
                Text = "Room Code (e.g., CK-9872):",
                Location = new Point(24, 75),
                AutoSize = true
            };
            this.Controls.Add(lblRoom);

            txtRoomId = new TextBox() {
                Location = new Point(24, 98),
                Size = new Size(356, 26),
                BackColor = Color.FromArgb(25, 28, 48),
                ForeColor = Color.FromArgb(0, 240, 255),
                Font = new Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                Text = config.RoomId
            };
            this.Controls.Add(txtRoomId);

            // Access Code
            Label lblCode = new Label() {
                Text = "Room Password / Access Key:",
                Location = new Point(24, 134),
                AutoSize = true
            };
            this.Controls.Add(lblCode);

            txtAccessCode = new TextBox() {
                Location = new Point(24, 157),
                Size = new Size(356, 26),
                BackColor = Color.FromArgb(25, 28, 48),
                ForeColor = Color.FromArgb(240, 240, 245),
                Font = new Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                PasswordChar = '•',
                Text = config.AccessCode
            };
            this.Controls.Add(txtAccessCode);

            // Relay URL
            Label lblUrl = new Label() {
                Text = "Relay Server URL:",
                Location = new Point(24, 193),
                AutoSize = true
            };
            this.Controls.Add(lblUrl);

            txtRelayUrl = new TextBox() {
                Location = new Point(24, 216),
                Size = new Size(356, 24),
                BackColor = Color.FromArgb(25, 28, 48),
                ForeColor = Color.FromArgb(180, 190, 210),
                Font = new Font("Segoe UI", 9f, System.Drawing.FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                Text = string.IsNullOrEmpty(config.RelayUrl) ? "wss://share-relay.example" : config.RelayUrl
            };
            this.Controls.Add(txtRelayUrl);

            // Auto Start
            chkAutoStart = new CheckBox() {
                Text = "Start CK Share automatically when Windows boots",
                Location = new Point(24, 252),
                Size = new Size(356, 22),
                ForeColor = Color.FromArgb(200, 210, 230),
                Checked = config.AutoStart
            };
            this.Controls.Add(chkAutoStart);

            // Buttons
            btnSave = new Button() {
                Text = "Connect & Save",
                DialogResult = DialogResult.OK,
                Location = new Point(230, 285),
                Size = new Size(150, 32),
                BackColor = Color.FromArgb(0, 160, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnSave);

            btnCancel = new Button() {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(135, 285),
                Size = new Size(85, 32),
                BackColor = Color.FromArgb(35, 38, 58),
                ForeColor = Color.FromArgb(200, 200, 210),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }
    }
}
