/*
 * Hosts one LWebView in a WPF window and passes its changes on to the window. The view's
 * PropertyChanged events are queued onto this window's dispatcher to update the title, show an
 * HTML dialog or open an external page in the shell, and its log messages are appended to one log
 * file shared by all windows under a static lock. Project windows coordinate through the
 * registered message WM_LWEB803, which is posted to HWND_BROADCAST and received by the hook added
 * in OnSourceInitialized; the wParam says whether to refresh the running flag or to suspend and
 * close. Closing clears the project's Running flag and disposes the view.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Evvebex.LWeb.Shared.Appl;

namespace Evvebex.LWeb.LWeb802.Content
{
    /// <summary>
    /// Project window of LWEB-803: shows one LWebView.
    /// </summary>
    public partial class LWebWindow : Window
    {
        /// <summary>
        /// Message number shared by postToAllWindows and wndProc; nothing in this class assigns it,
        /// so it must be set before a window is shown or a message is posted.
        /// </summary>
        public static uint WM_LWEB803;
        /// <summary>
        /// Log file path; null or empty turns logging off, and view_LogMsgEvent sets it to null
        /// after the first failed write.
        /// </summary>
        public static string logFile;

        // wParam values of WM_LWEB803
        private const int WM_UPDATE_RUNNING = 1;
        private const int WM_SUSPEND = 2;

        /// <summary>
        /// Static so that views in every window of this process take turns appending to the same
        /// logFile and resetting it after a failure.
        /// </summary>
        private static readonly object logLock = new object();

        private readonly LWebView view;

        /// <summary>
        /// The view keeps a back-reference to its hosting window, and the window title starts from
        /// the view's title and follows it through view_PropertyChanged.
        /// </summary>
        public LWebWindow(LWebProjectSettings s, String appPage)
        {
            InitializeComponent();
            view = new LWebView(s, appPage);
            view.lwebWin = this;
            Content = view;
            Title = view.Title;
            view.PropertyChanged += view_PropertyChanged;
            view.LogMsgEvent += view_LogMsgEvent;
        }

        // ask every running project window to refresh its running time stamp
        public static void wmRequestUpdateRunning()
        {
            postToAllWindows(WM_UPDATE_RUNNING);
        }

        // every project window marks its project suspended and closes
        public static void wmSuspend()
        {
            postToAllWindows(WM_SUSPEND);
        }

        private static void postToAllWindows(int wParam)
        {
            // A broadcast goes to every top-level window, including this process's own windows, so
            // the sender acts on it too; windows that don't know the message ignore it, and
            // PostMessage returns without waiting.
            Win32API.PostMessage(Win32API.HWND_BROADCAST, WM_LWEB803, new IntPtr(wParam), IntPtr.Zero);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs the native window handle, which exists only from this point on, not
            // yet in the constructor.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(wndProc);
        }

        private IntPtr wndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any other message passes through untouched: zero is returned and handled stays
            // false.
            if ((uint)msg == WM_LWEB803)
            {
                // ProjectSettings can be null, so both cases check it before use.
                LWebProjectSettings ps = view.ProjectSettings;
                switch (wParam.ToInt32())
                {
                    case WM_UPDATE_RUNNING:
                        if (ps != null)
                            ps.Running = true;
                        break;
                    case WM_SUSPEND:
                        if (ps != null)
                            ps.markSuspended();
                        // Close then runs OnClosed, which sets Running to false after the
                        // suspended mark has been made.
                        Close();
                        break;
                }
                // Our message is marked handled whatever its wParam, including values that match
                // no case.
                handled = true;
            }
            return IntPtr.Zero;
        }

        // the view raises PropertyChanged on the browser's threads
        private void view_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke returns at once, so the browser thread is not blocked; the view's
            // properties are read only when the queued action runs, so a later value may be the
            // one shown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                switch (e.PropertyName)
                {
                    case "Title":
                        Title = view.Title;
                        break;
                    case "LWebHtmlDlg":
                        showHtmlDlg();
                        break;
                    case "ExtPageURL":
                        if (view.ExtPageURL != null)
                        {
                            // Given a URL string, Process.Start opens it with the system's default
                            // handler.
                            Process.Start(view.ExtPageURL.ToString());
                            // so that the same page can be opened again
                            view.ExtPageURL = null;
                        }
                        break;
                }
            }));
        }

        private void showHtmlDlg()
        {
            // Null or empty means no dialog is wanted, which also stops a second dialog if the
            // reset below raises another change.
            if (string.IsNullOrEmpty(view.LWebHtmlDlg))
                return;
            // The dialog's view shares the project's settings and loads the page named by
            // LWebHtmlDlg.
            var dlgView = new LWebView(view.ProjectSettings, view.LWebHtmlDlg);
            var dlg = new Window { Owner = this, Content = dlgView, Title = dlgView.Title };
            // The dialog's view gets the dialog as its window, so it acts on the dialog rather
            // than on this window.
            dlgView.lwebWin = dlg;
            // so that the same dialog can be shown again
            view.LWebHtmlDlg = null;
            // ShowDialog blocks until the dialog closes; only then is its view disposed and the
            // main view's browser control redone.
            dlg.ShowDialog();
            dlgView.Dispose();
            view.redoBrowserControl();
        }

        private void view_LogMsgEvent(object sender, LogMsgEventArgs e)
        {
            lock (logLock)
            {
                // Checked inside the lock, so once a failure has cleared it every later call
                // returns here.
                if (string.IsNullOrEmpty(logFile))
                    return;
                try
                {
                    // Each message becomes one line; AppendAllText opens and closes the file on
                    // every call.
                    File.AppendAllText(logFile, e.format() + Environment.NewLine);
                }
                catch (Exception xcp)
                {
                    // report once, then stop writing
                    string msg = string.Format(Properties.Resources.CannotWriteLogToFile, logFile, xcp.Message);
                    // Cleared before the message box is queued, so messages that arrive while it
                    // is open are skipped; the box is shown through the dispatcher and not on the
                    // thread that raised the event.
                    logFile = null;
                    Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this, msg, LWebView.AppName)));
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is cleared before the view, which owns the browser, is disposed.
            if (view.ProjectSettings != null)
                view.ProjectSettings.Running = false;
            view.Dispose();
            base.OnClosed(e);
        }
    }
}
