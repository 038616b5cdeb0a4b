/*
 * Builds the main window and keeps it alive in the background. Only the first running instance
 * sets it up; otherwise the window stays empty. Closing just hides it. Once the native handle
 * exists, a message hook listens for the show request that a second instance broadcasts, and
 * brings the window back. Buttons open the help page or the About dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DroidJoyServer.Message;
using DroidJoyServer.Native;
using DroidJoyServer.Properties;
using DroidJoyServer.Util;
using NLog;

namespace DroidJoyServer {
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private MessageManager _messageManager;
        private const string DroidJoyWiki = "https://docs.example/droidjoy-server/wiki";

        #region Event Handling

        public MainWindow() {
            // Other instances skip all setup, so _messageManager stays null, which
            // ShowStillRunningBaloonTip checks for.
            if (App.IsNewInstance) {
                InitMessageManager();
                InitWindowBehaviour();
                InitializeComponent();
            }
        }


        private void Window_Closing(object sender, CancelEventArgs e) {
            // Closing is always cancelled. The balloon tip shows only when a visible window is
            // hidden, not on repeated closes.
            e.Cancel = true;
            if (Visibility != Visibility.Hidden) {
                Visibility = Visibility.Hidden;
                ShowStillRunningBaloonTip();
            }
        }


        private void Window_SourceInitialized(object sender, EventArgs e) {
            // The hook needs the native window handle, which exists only once SourceInitialized
            // has fired.
            InitInterProcessCommunication();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
            // Any non-digit marks the input handled and drops it; for example "42" passes and "4a"
            // is rejected.
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            // The second instance posts WM_SHOWME to the broadcast handle 0xFFFF. Here the window
            // is shown, un-minimized and focused.
            if (msg == NativeMethods.WM_SHOWME) {
                Visibility = Visibility.Visible;
                WindowState = WindowState.Normal;
                Activate();
            }
            // handled is left false, so every message, WM_SHOWME included, still goes on to
            // default processing.
            return IntPtr.Zero;
        }

        private void btnHelp_click(object sender, RoutedEventArgs e) {
            try {
                if (AppUtil.IsValidUri(DroidJoyWiki)) {
                    Process.Start(DroidJoyWiki);
                }
            }
            catch (Exception) {
                MessageBox.Show(
                    "Please visit \n\nhttps://docs.example/droidjoy-server/wiki\n\nto open the help section.",
                    "Could not open Broser", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void btnAbout_click(object sender, RoutedEventArgs e) {
            AboutWindow aboutWindow = new AboutWindow();
            aboutWindow.ShowDialog();
        }


        #endregion

        #region Helper

        private void ShowStillRunningBaloonTip() {
            if (_messageManager != null) {
                _messageManager.DisplayBaloonTipInfo("Still running",
                                                     "DroidJoy is still running in the background. To close the application, right click on the tray icon and click 'Exit'.");
            }
        }

        #endregion

        #region Inits

        private void InitMessageManager() {
            _messageManager = MessageManager.GetInstance();
        }

        private void InitWindowBehaviour() {
            // if silent mode is enabled, hide window immediately
            if (!Settings.Default.ShowWindow) {
                // Silent mode hides the window before InitializeComponent runs.
                Visibility = Visibility.Hidden;
            }
        }

        private void InitInterProcessCommunication() {
            try {
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                // If FromHwnd finds no source, no hook is added and WM_SHOWME will never restore
                // the window.
                source?.AddHook(WndProc);
            }
            catch (Exception e) {
                Logger.Error(e, "Could init interprocess communication");
            }
        }

        #endregion


    }
}
