using System;
using System.Threading;
using System.Windows;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Native;
using Hardcodet.Wpf.TaskbarNotification;
using NLog;

namespace DroidJoyServer {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private TaskbarIcon _trayIcon;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created with initiallyOwned true, but ownership is only granted to the first process;
        /// later instances get the handle without ownership, so CanEnterMutex still has to wait on
        /// it.
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(true, "{75232b44-91af-11e7-abc4-cec278b6b50a}");
        /// <summary>
        /// Read by MainWindow's constructor, which runs after OnStartup, so it must be set before
        /// the startup window is created.
        /// </summary>
        public static volatile bool IsNewInstance = false;

        #region Event Handling

        protected override void OnStartup(StartupEventArgs e) {
            // The second instance still creates MainWindow through StartupUri; MainWindow skips
            // its setup because IsNewInstance is false.
            if (CanEnterMutex()) {
                // App is new instance.
                base.OnStartup(e);
                InitUnhandledExceptionHandler();
                InitTrayIcon();
                Thread.Sleep(1500);
            }
            else {
                // There is already an instance. We can not start a second one.
                PostInterProcessMessage();
                // Posts to 0xFFFF, the broadcast handle, so the running instance's window hook
                // receives WM_SHOWME and shows itself.
                Shutdown();
            }
        }


        protected override void OnExit(ExitEventArgs e) {
            CleanUp();
            base.OnExit(e);
        }

        private void CurrentDomain_UnhandledException(object sender,
                                                      UnhandledExceptionEventArgs exceptionEventArgs) {
            Logger.Error(exceptionEventArgs.ExceptionObject);
            // Only releases resources and logs; the process still terminates after an unhandled
            // exception.
            CleanUp();
        }

        #endregion

        #region Clean ups

        private void CleanUp() {
            ReleaseMutex();
            DisposeTrayIcon();
            RelinquishDevices();
        }

        /// <summary>
        /// Releases the mutex.
        /// </summary>
        private void ReleaseMutex() {
            try {
                // Releasing a mutex this process does not own throws, so only the owning instance
                // releases it.
                if (IsNewInstance) {
                    Mutex.ReleaseMutex();
                }
            }
            catch (Exception) {
                // ignore all errors
            }
        }

        /// <summary>
        /// Determines whether this instance is the first instance and therefore can enter the mutex.
        /// </summary>
        /// <returns></returns>
        private bool CanEnterMutex() {
            bool canEnterMutex = true;
            try {
                // Zero timeout makes this a non-blocking test; a second instance gets false
                // immediately instead of waiting.
                canEnterMutex = Mutex.WaitOne(TimeSpan.Zero, true);
                IsNewInstance = canEnterMutex;
            }
            catch (AbandonedMutexException) {
                // An instance ended without releasing the mutex; this thread owns it now.
                IsNewInstance = true;
            }
            catch (Exception) {
                // Any other error: not taken as the first instance.
                IsNewInstance = canEnterMutex = false;
            }
            return canEnterMutex;
        }

        private void DisposeTrayIcon() {
            _trayIcon?.Dispose();
        }

        private void RelinquishDevices() {
            var vgens = GamepadManager.GetInstance().XInputGamepads;
            for (int i = 0; i < vgens.Count; i++) {
                // Each virtual gamepad device is handed back so it does not stay claimed after
                // exit.
                vgens[i].Gamepad.RelinquishDev(vgens[i].DeviceHandle);
            }
        }
    

        private void PostInterProcessMessage() {
            try {
                NativeMethods.PostMessage((IntPtr) 0xFFFF, NativeMethods.WM_SHOWME, IntPtr.Zero,
                                          IntPtr.Zero);
            }
            catch (Exception e) {
                Logger.Error(e, "Could not post interprocess message");
            }
        }

        #endregion

        #region Inits

        /// <summary>
        /// Initializes the unhandled exception handler for this application domain
        /// </summary>
        private void InitUnhandledExceptionHandler() {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Initializes the tray icon.
        /// </summary>
        private void InitTrayIcon() {
            // FindResource throws if the key is absent rather than returning null.
            _trayIcon = (TaskbarIcon) FindResource("TrayIcon");
            // set datacontext - initializes a new TrayIcon- ViewModel - class
            if (_trayIcon != null)
                _trayIcon.DataContext = new ViewModel.TrayIconViewModel();

        }
        #endregion


    }
}
