using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BriveVio
{
    static class Program
    {
        /// <summary>
        /// Private message (WM_APP + 1) that a second launch posts to the running copy's hidden
        /// clipboard window, which answers it by opening Settings.
        /// </summary>
        public const int WM_SHOW_SETTINGS = 0x8000 + 1;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main()
        {
            // The running copy is found by its hidden window (ClipboardListener's caption), so a
            // second launch only asks it to show Settings and exits.
            IntPtr running = FindWindow(null, "PrideVan_Clipboard_Hidden_Window");
            if (running != IntPtr.Zero)
            {
                PostMessage(running, WM_SHOW_SETTINGS, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApplicationContext());
        }
    }
}
