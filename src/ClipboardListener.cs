/*
 * Registers a hidden, zero-sized native window as a clipboard format listener and turns each
 * clipboard update into an OnClipboardChanged event carrying the new text, raised from a
 * background thread. Reads and writes go through short-lived STA threads with retries, because
 * another process can be holding the clipboard. SetClipboardSafely raises the shared
 * IsSelfUpdating flag and records the written text in lastKnownClip, so the notification caused by
 * its own write is dropped. The same window receives a custom show-settings message and forwards
 * it as OnShowWindowRequested. Dispose unregisters the listener and destroys the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BriveVio
{
    public class ClipboardListener : NativeWindow, IDisposable
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        const int WM_CLIPBOARDUPDATE = 0x031D;

        public event Action<string> OnClipboardChanged;
        public event Action OnShowWindowRequested;
        /// <summary>
        /// Written by SetClipboardSafely on the caller's thread and cleared on a thread-pool
        /// thread, but read by WndProc and by pool threads, hence volatile; while true, clipboard
        /// notifications are ignored.
        /// </summary>
        public volatile bool IsSelfUpdating = false;
        /// <summary>
        /// Text last seen or written; a read returning the same text raises no event, which filters
        /// repeated notifications for unchanged content and the read-back of our own write.
        /// </summary>
        private string lastKnownClip = "";
        /// <summary>
        /// True only if registration succeeded, so Dispose unregisters only what was registered.
        /// </summary>
        private bool isListening = false;

        public ClipboardListener()
        {
            // A zero-size window with style 0 is never shown; it exists only to own a handle that
            // can receive window messages.
            CreateParams cp = new CreateParams();
            cp.Caption = "PrideVan_Clipboard_Hidden_Window";
            cp.X = 0;
            cp.Y = 0;
            cp.Width = 0;
            cp.Height = 0;
            cp.Style = 0; // WS_OVERLAPPED
            
            CreateHandle(cp);

            if (Handle != IntPtr.Zero)
            {
                // Registration needs the handle created just above; if it fails, no
                // WM_CLIPBOARDUPDATE arrives and the listener stays silent.
                isListening = AddClipboardFormatListener(Handle);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE)
            {
                // Guard: ignore clipboard events triggered by our own write
                if (!IsSelfUpdating)
                {
                    // The read is moved off the window thread so WndProc returns at once; the 50
                    // ms wait and the read of up to 500 ms happen on a pool thread.
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        // Small delay to let other apps complete their clipboard write before we read it
                        Thread.Sleep(50);
                        ReadClipboardSafely();
                    });
                }
            }
            else if (m.Msg == Program.WM_SHOW_SETTINGS)
            {
                // Raised on the thread that owns this window, unlike OnClipboardChanged, which
                // comes from a pool thread.
                if (OnShowWindowRequested != null)
                {
                    OnShowWindowRequested();
                }
            }
            // Every message, handled or not, still goes on to default processing.
            base.WndProc(ref m);
        }

        private void ReadClipboardSafely()
        {
            // Checked again because a write may have started during the 50 ms wait after the
            // notification.
            if (IsSelfUpdating) return;

            string clipText = null;
            // Clipboard.GetText() must run on an STA thread for Windows Forms
            Thread readThread = new Thread(() =>
            {
                try
                {
                    // Up to five attempts: an exception waits 30 ms before the next try, while
                    // non-text content retries immediately and leaves clipText null.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            if (Clipboard.ContainsText())
                            {
                                clipText = Clipboard.GetText();
                                break;
                            }
                        }
                        catch
                        {
                            Thread.Sleep(30);
                        }
                    }
                }
                catch { }
            });
            // Windows Forms clipboard calls require a single-threaded apartment, which pool
            // threads are not.
            readThread.SetApartmentState(ApartmentState.STA);
            readThread.Start();
            // Waits at most 500 ms; the result is whatever clipText holds when the wait ends.
            readThread.Join(500);

            if (!string.IsNullOrEmpty(clipText) && clipText != lastKnownClip)
            {
                // Checked a third time because the read itself can overlap a write started
                // meanwhile.
                if (!IsSelfUpdating)
                {
                    lastKnownClip = clipText;
                    if (OnClipboardChanged != null)
                    {
                        OnClipboardChanged(clipText);
                    }
                }
            }
        }

        public void SetClipboardSafely(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            IsSelfUpdating = true;
            // Set before writing so that, even after the flag clears 1.5 s later, reading back
            // this same text counts as already known.
            lastKnownClip = text;

            Thread writeThread = new Thread(() =>
            {
                try
                {
                    // Each SetDataObject call already retries 5 times, 50 ms apart, and keeps the
                    // data after exit; this loop repeats that up to 10 times with a further 50 ms
                    // pause after each failure.
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            // retries to overcome clipboard contention
                            Clipboard.SetDataObject(text, true, 5, 50);
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
                catch { }
            });
            writeThread.SetApartmentState(ApartmentState.STA);
            writeThread.Start();
            // Blocks the caller for up to one second while the write runs.
            writeThread.Join(1000);
            
            // Release self-updating flag after a safe 1.5s delay
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // Clearing after a delay instead of right after Join leaves time for the
                // notification from this write to arrive and be ignored.
                Thread.Sleep(1500);
                IsSelfUpdating = false;
            });
        }

        public void Dispose()
        {
            // Unregistering comes before DestroyHandle because removal needs the live handle.
            if (isListening && Handle != IntPtr.Zero)
            {
                RemoveClipboardFormatListener(Handle);
                isListening = false;
            }
            DestroyHandle();
        }
    }
}
