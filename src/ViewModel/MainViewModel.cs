/*
 * Backs the server's main window: it builds the gamepad, connection, session, message and settings
 * managers, mirrors their state in bindable properties, and turns their events into list updates,
 * dialogs and balloon tips. The constructor's setup steps run in a fixed order, because each later
 * step reads managers or properties that an earlier step filled. Port and window preferences are
 * edited in view-model properties and are written to Properties.Settings.Default only on save;
 * cancel reloads them from there. Installing or removing the XInput driver runs devcon through an
 * elevated cmd.exe, with a timeout that grows after each timeout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DroidJoyServer.Connection;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Event;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Message;
using DroidJoyServer.Setting;
using DroidJoyServer.Util;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CommonServiceLocator;
using TaskDialogInterop;
using System.Threading;
using System.Diagnostics;
using DroidJoyServer.Properties;
using NLog;

namespace DroidJoyServer.ViewModel
{
    /// <summary>
    /// Also acts as the first tab's view model: InitTabBarViewModels puts this instance ahead of
    /// the four GamePadViewModel tabs.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Filled once at construction, and left empty when App.IsNewInstance is false.
        /// </summary>
        private ObservableCollection<ViewModelBase> tabBarItemViewModels = new ObservableCollection<ViewModelBase>();

        /// <summary>
        /// Runs tasks on the synchronization context captured in InitApplication; the session
        /// handlers use it so that ConnectedDevices and the bound properties change on that thread.
        /// </summary>
        private TaskFactory uiFactory;
        /// <summary>
        /// The managers are assigned only in InitApplication, so they stay null and no command or
        /// handler is usable when App.IsNewInstance is false.
        /// </summary>
        private SessionManager sessionManager;
        private MessageManager messageManager;
        private ISettingsManager settingsManager;
        private IGamepadManager gamepadManager;
        private IConnectionManager connectionManager;

        private string serverStatus;
        private string bluetoothStatus;
        private int availableGamepads;
        /// <summary>
        /// Holds the Ip of each SessionEventArgs: one entry is added per AddSession event and the
        /// first equal entry is removed per RemoveSession event.
        /// </summary>
        private ObservableCollection<String> connectedDevices = new ObservableCollection<String>();
        /// <summary>
        /// The device that KickOutDevice acts on; null means nothing is selected.
        /// </summary>
        private string currentConnectedDevice;

        private bool enableKickOut;
        /// <summary>
        /// Edit mode for the settings fields: EditSettings sets it, and both SaveSettings and
        /// CancelEditSettings clear it.
        /// </summary>
        private bool enableSettings;

        /// <summary>
        /// Port and broadcastPort hold edited values that are not yet saved; saveSettingsExecute
        /// compares them with the stored settings.
        /// </summary>
        private int port;
        private int broadcastPort;

        #endregion

        #region Constructors

        /// <summary>
        /// Does nothing unless App.IsNewInstance is true, so a second instance gets an object with
        /// no managers, commands or tabs.
        /// </summary>
        public MainViewModel()
        {
            if (App.IsNewInstance)
            {
                // InitApplication must run first because every later step uses its managers.
                // InitEvents comes before InitGamepads so that messages raised while the gamepads
                // are configured reach the handlers. InitViewModel follows configuration so the
                // counts are current, and InitBaloonTipMessage reads the ServerStatus that
                // InitViewModel sets.
                InitApplication();
                InitSettings();
                InitCommands();
                InitEvents();
                InitGamepads();
                InitConnection();
                InitViewModel();
                InitBaloonTipMessage();
                InitTabBarViewModels();
            }
        }

        #endregion

        #region Properties

        public ObservableCollection<ViewModelBase> TabBarItemViewModels { get { return this.tabBarItemViewModels; } }

        public string ServerStatus
        {
            get { return this.serverStatus; }
            set { this.serverStatus = value; RaisePropertyChanged("ServerStatus"); }
        }

        public string BluetoothStatus
        {
            get { return this.bluetoothStatus; }
            set { this.bluetoothStatus = value; RaisePropertyChanged("BluetoothStatus"); }
        }

        public int AvailableGamepads
        {
            get { return this.availableGamepads; }
            set { this.availableGamepads = value; RaisePropertyChanged("AvailableGamepads"); }
        }

        public ObservableCollection<String> ConnectedDevices { get { return this.connectedDevices; } }
        public string CurrentConnectedDevice
        {
            get { return this.currentConnectedDevice; }
            // The equality guard skips repeated notifications. EnableKickOut follows only
            // null-ness, so any non-null selection enables kick-out and clearing the selection
            // disables it.
            set
            {
                if (currentConnectedDevice == value)
                    return;
                currentConnectedDevice = value;
                RaisePropertyChanged("CurrentConnectedDevice");
                EnableKickOut = currentConnectedDevice != null;
            }
        }
        public bool EnableKickOut
        {
            get { return this.enableKickOut; }
            set { this.enableKickOut = value; RaisePropertyChanged("EnableKickOut"); }
        }
        public bool EnableSettings
        {
            get { return this.enableSettings; }
            set { this.enableSettings = value; RaisePropertyChanged("EnableSettings"); }
        }
        public int Port
        {
            get { return this.port; }
            set
            {
                // Setting the same port again raises no PropertyChanged.
                if (port == value)
                    return;
                port = value;
                RaisePropertyChanged("Port");
            }
        }
        public int BroadcastPort
        {
            get { return this.broadcastPort; }
            set
            {
                if (broadcastPort == value)
                    return;
                broadcastPort = value;
                RaisePropertyChanged("BroadcastPort");
            }
        }

        private bool showWindow;
        /// <summary>
        /// The setter always notifies, even when the value is unchanged, and keeps ShowWindowText
        /// at "Yes" or "No"; that text setter notifies only on a real change.
        /// </summary>
        public bool ShowWindow
        {
            get { return this.showWindow; }
            set
            {
                showWindow = value;
                ShowWindowText = showWindow ? "Yes" : "No";
                RaisePropertyChanged("ShowWindow");
            }
        }

        private string showWindowText;
        public string ShowWindowText
        {
            get { return this.showWindowText; }
            set
            {
                if (showWindowText == value)
                    return;
                showWindowText = value;
                RaisePropertyChanged("ShowWindowText");
            }
        }

        private bool showDriverErrorMessagesOnStartup;
        /// <summary>
        /// Works like ShowWindow: the flag drives a "Yes"/"No" text, and the flag also decides
        /// whether driver errors are shown in GamepadManager_DriverExceptionMessages.
        /// </summary>
        public bool ShowDriverErrorMessagesOnStartup
        {
            get { return this.showDriverErrorMessagesOnStartup; }
            set
            {
                showDriverErrorMessagesOnStartup = value;
                ShowDriverErrorMessagesOnStartupText = showDriverErrorMessagesOnStartup ? "Yes" : "No";
                RaisePropertyChanged("ShowDriverErrorMessagesOnStartup");
            }
        }

        private string showDriverErrorMessagesOnStartupText;
        public string ShowDriverErrorMessagesOnStartupText
        {
            get { return this.showDriverErrorMessagesOnStartupText; }
            set
            {
                if (showDriverErrorMessagesOnStartupText == value)
                    return;
                showDriverErrorMessagesOnStartupText = value;
                RaisePropertyChanged("ShowDriverErrorMessagesOnStartupText");
            }
        }

        private bool xInputStatus;
        public bool XInputStatus
        {
            get { return this.xInputStatus; }
            // One assignment refreshes three bindings. For example, true gives "Installed" and
            // turns InstallXInputAllowed off, and false gives "Not installed" and turns it on.
            set
            {
                xInputStatus = value;
                XInputStatusText = xInputStatus ? "Installed" : "Not installed";
                InstallXInputAllowed = !xInputStatus;
                RaisePropertyChanged("XInputStatus");
            }
        }

        private string xInputStatusText;
        public string XInputStatusText
        {
            get { return this.xInputStatusText; }
            set
            {
                xInputStatusText = value;
                RaisePropertyChanged("XInputStatusText");
            }
        }

        private bool installXInputAllowed;
        /// <summary>
        /// The result interpreters also write this directly, so it can differ from !XInputStatus
        /// until XInputStatus is assigned again.
        /// </summary>
        public bool InstallXInputAllowed
        {
            get { return this.installXInputAllowed; }
            set
            {
                installXInputAllowed = value;
                RaisePropertyChanged("InstallXInputAllowed");
            }
        }

        private string _localIpAddress ;
        /// <summary>
        /// Holds display text with an "IP address: " prefix, set by InterpreteDroidJoyStatus; it
        /// stays null while no address is reported.
        /// </summary>
        public string LocalIpAddress
        {
            get { return _localIpAddress; }
            set
            {
                _localIpAddress = value;
                RaisePropertyChanged("LocalIpAddress");
            }
        }

        private string _localBluetoothMacAddress ;
       

        public string LocalBluetoothMacAddress
        {
            get { return _localBluetoothMacAddress; }
            set
            {
                _localBluetoothMacAddress = value;
                RaisePropertyChanged("LocalBluetoothMacAddress");
            }
        }

        #endregion

        #region Commands

        public ICommand KickOutDevice { get; private set; }

        /// <summary>
        /// Ignores a null or empty selection. ConnectedDevices is not touched here; it changes only
        /// in SessionManager_RemoveSession.
        /// </summary>
        private void kickOutDeviceExecute()
        {
            if (CurrentConnectedDevice != null && CurrentConnectedDevice != string.Empty)
                sessionManager.TryToRemoveSession(CurrentConnectedDevice);
        }

        public ICommand EditSettings { get; private set; }

        private void editSettingsExecute()
        {
            EnableSettings = true;
        }

        public ICommand SaveSettings { get; private set; }

        /// <summary>
        /// Each group is saved only when it differs from the stored value, so unchanged groups show
        /// no info dialog. For example, changing only Port from 5000 to 5001 calls SavePortSettings
        /// alone. Edit mode ends even when the port check fails and SavePortSettings has reverted
        /// the ports.
        /// </summary>
        private void saveSettingsExecute()
        {
            if (BroadcastPort != Properties.Settings.Default.BroadcastPort || Port != Properties.Settings.Default.ConnectionPort)
                SavePortSettings();

            if (ShowWindow != Properties.Settings.Default.ShowWindow)
                SaveWindowBehaviour();

            if (ShowDriverErrorMessagesOnStartup != Properties.Settings.Default.ShowDriverErrors)
                SaveShowDriverErrorsBehaviour();

            EnableSettings = false;
        }

        public ICommand CancelEditSettings { get; private set; }

        /// <summary>
        /// Discards every pending edit by reloading all three groups from the stored settings.
        /// </summary>
        private void CancelEditSettingsExecute()
        {
            EnableSettings = false;
            ResetPortSettings();
            ResetShowWindow();
            ResetShowDriverErrors();
        }

        public ICommand InstallXInput { get; private set; }

        /// <summary>
        /// Only opens the confirmation dialog; the install work happens in InstallXInputCallback.
        /// </summary>
        private void InstallXInputExecute()
        {
            messageManager.DisplayConfirmInstallXInput(new TaskDialogCallback(InstallXInputCallback));
        }

        /// <summary>
        /// Acts only on a click of the Yes button. All sessions are removed before the script
        /// starts, and the script runs inside the callback, so the calling thread waits up to
        /// PROCESS_EXECUTE_TIMEOUT_MS. It always returns false, so it never asks the dialog to stay
        /// open.
        /// </summary>
        private bool InstallXInputCallback(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object callbackData)
        {
            VistaTaskDialogNotification notification = args.Notification;

            if (notification == VistaTaskDialogNotification.ButtonClicked)
            {
                if (args.ButtonId.Equals((int)TaskDialogSimpleResult.Yes))
                {
                    sessionManager.TryToRemoveAllSessions();
                    ExecuteInstallScript();
                }
            }

            return false;
        }

        public ICommand UninstallXInput { get; private set; }

        private void UninstallXInputExecute()
        {
            messageManager.DisplayConfirmUninstallXInput(new TaskDialogCallback(UninstallXInputCallback));
        }

        /// <summary>
        /// Same flow as InstallXInputCallback. After the sessions are removed, every XInput device
        /// is also force-unplugged before the driver is removed.
        /// </summary>
        private bool UninstallXInputCallback(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args, object callbackData)
        {
            VistaTaskDialogNotification notification = args.Notification;

            if (notification == VistaTaskDialogNotification.ButtonClicked)
            {
                if (args.ButtonId.Equals((int)TaskDialogSimpleResult.Yes))
                {
                    sessionManager.TryToRemoveAllSessions();
                    gamepadManager.UnPlugForceAllXInputDevices();

                    ExecuteUninstallScript();
                }
            }

            return false;
        }

        /// <summary>
        /// This value is static and not readonly. The interpreters raise it after each timeout, and
        /// install and uninstall share it for the life of the process.
        /// </summary>
        private static int PROCESS_EXECUTE_TIMEOUT_MS = 30000;
        private static readonly int PROCESS_EXECUTE_TIMEOUT_INCREAS = 15000;
        private static readonly int PROCESS_EXECUTE_TIMEOUT_MAX_MS = 90000;

        /// <summary>
        /// Both commands go through "cmd.exe /C"; inside the C# literals, "\\" is a single
        /// backslash.
        /// </summary>
        private static readonly string INSTALL_COMMAND = "devcon.exe install ScpVBus.inf Root\\ScpVBus";
        private static readonly string UNINSTALL_COMMAND = "devcon.exe remove Root\\ScpVBus";

        /// <summary>
        /// A sentinel used only for a killed process. Exit codes 0 and 1 are read as success and as
        /// success with a reboot required; any other code counts as an error.
        /// </summary>
        private const int RESULT_PROCESS_TIMEOUT = -23;
        private const int RESULT_SUCCESS = 0;
        private const int RESULT_SUCCESS_REBOOT_REQUIRED = 1;

        /// <summary>
        /// Verb "runas" takes effect only with UseShellExecute set to true. If elevation is refused
        /// or the start fails, Start throws and the catch shows a generic failure. In that case
        /// InterpretInstallResultCode is not called and InstallXInputAllowed keeps its value.
        /// </summary>
        private void ExecuteInstallScript()
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "cmd.exe";
                    process.StartInfo.Arguments = "/C " + INSTALL_COMMAND;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas"; // enforces an elevated session
                    process.Start();

                    int result;
                    // WaitForExit(int) returns false when the wait times out; the process is then
                    // killed and the result becomes the timeout sentinel.
                    if (!process.WaitForExit(PROCESS_EXECUTE_TIMEOUT_MS))
                    {
                        process.Kill();
                        result = RESULT_PROCESS_TIMEOUT;
                    }
                    // exit code will be the error level
                    else
                    {
                        result = process.ExitCode;
                    }

                    InterpretInstallResultCode(result);
                }
            }
            catch (Exception)
            {
                messageManager.DisplayExecuteBatScriptResult("Failure", "Could not installed XInput support!", "If this error persits, try to close the running DroidJoy server instance and execute the script file 'Install.bat' inside the installation directory of DroidJoy. Be sure you have administrator permissions.", VistaTaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Both success codes turn the install action off. An unknown code turns it back on and
        /// shows the code in the message. A timeout leaves the flag unchanged and only lengthens
        /// the next wait.
        /// </summary>
        private void InterpretInstallResultCode(int result)
        {
            if (result == RESULT_PROCESS_TIMEOUT)
            {
                // Adds 15000 until the maximum is reached: 30000 goes to 45000, then 60000, 75000
                // and 90000. Because 90000 < 90000 is false, it then stays at 90000.
                PROCESS_EXECUTE_TIMEOUT_MS = PROCESS_EXECUTE_TIMEOUT_MS < PROCESS_EXECUTE_TIMEOUT_MAX_MS ? PROCESS_EXECUTE_TIMEOUT_MS + PROCESS_EXECUTE_TIMEOUT_INCREAS : PROCESS_EXECUTE_TIMEOUT_MAX_MS;

                messageManager.DisplayExecuteBatScriptResult("Installation Timeout", "Process has not responded!", "A timout occurred please try again." + Environment.NewLine + Environment.NewLine + "Note: be sure you have installed the lastest official Micrsoft Xbox 360 driver!", VistaTaskDialogIcon.Information);
            }
            else if (result == RESULT_SUCCESS)
            {
                InstallXInputAllowed = false;
                messageManager.DisplayExecuteBatScriptResult("Success", "Successfully installed XInput support!", "XInput emulation is now supported on this PC." + Environment.NewLine + Environment.NewLine + "Note: a reboot of DroidJoy is required!", VistaTaskDialogIcon.Information);
            }
            else if (result == RESULT_SUCCESS_REBOOT_REQUIRED)
            {
                InstallXInputAllowed = false;
                messageManager.DisplayExecuteBatScriptResult("Success", "Successfully installed XInput support!" + Environment.NewLine + "A reboot of the System is required", "After a reboot of the System, XInput emulation will be supported on this PC." + Environment.NewLine + Environment.NewLine + "Note: Reboot the System in order to activate XInput emulation!", VistaTaskDialogIcon.Information);
            }
            else
            {
                InstallXInputAllowed = true;
                messageManager.DisplayExecuteBatScriptResult("Error", "Could not installed XInput support!" + Environment.NewLine + "An unkown error occurred", "Be sure you have administrator permissions on this PC." + Environment.NewLine + "If this error persits, try to open the Command Line, navigate to the DroidJoy installation directory and type:" + Environment.NewLine + Environment.NewLine + "devcon.exe install ScpVBus.inf Root\\ScpVBus" + Environment.NewLine + Environment.NewLine + "Result code was: " + result, VistaTaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Same launch, wait and kill steps as ExecuteInstallScript, but it runs UNINSTALL_COMMAND
        /// and passes the result to InterpretUninstallResultCode.
        /// </summary>
        private void ExecuteUninstallScript()
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "cmd.exe";
                    process.StartInfo.Arguments = "/C " + UNINSTALL_COMMAND;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas"; // enforces an elevated session
                    process.Start();

                    int result;
                    if (!process.WaitForExit(PROCESS_EXECUTE_TIMEOUT_MS))
                    {
                        process.Kill();
                        result = RESULT_PROCESS_TIMEOUT;
                    }
                    // exit code will be the error level
                    else
                    {
                        result = process.ExitCode;
                    }

                    InterpretUninstallResultCode(result);
                }
            }
            catch (Exception)
            {
                messageManager.DisplayExecuteBatScriptResult("Failure", "Could not uninstalled XInput support!", "If this error persits, try to close the running DroidJoy server instance and execute the script file 'Uninstall.bat' inside the installation directory of DroidJoy. Be sure you have administrator permissions.", VistaTaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Both success codes turn the install action back on. Unlike the install path, an unknown
        /// code leaves InstallXInputAllowed unchanged.
        /// </summary>
        private void InterpretUninstallResultCode(int result)
        {
            if (result == RESULT_PROCESS_TIMEOUT)
            {
                PROCESS_EXECUTE_TIMEOUT_MS = PROCESS_EXECUTE_TIMEOUT_MS < PROCESS_EXECUTE_TIMEOUT_MAX_MS ? PROCESS_EXECUTE_TIMEOUT_MS + PROCESS_EXECUTE_TIMEOUT_INCREAS : PROCESS_EXECUTE_TIMEOUT_MAX_MS;

                messageManager.DisplayExecuteBatScriptResult("Uninstallation Timeout", "Process has not responded!", "A timout occurred please try again." + Environment.NewLine + Environment.NewLine + "Note: be sure you have installed the lastest official Micrsoft Xbox 360 driver!", VistaTaskDialogIcon.Information);
            }
            else if (result == RESULT_SUCCESS)
            {
                InstallXInputAllowed = true;
                messageManager.DisplayExecuteBatScriptResult("Success", "Successfully uninstalled XInput support!", "XInput emulation is no longer supported on this PC. If you did this by mistake, reinstall the feature by clicking the 'Install' button." + Environment.NewLine + Environment.NewLine + "Note: a reboot of DroidJoy is required!", VistaTaskDialogIcon.Information);
            }
            else if (result == RESULT_SUCCESS_REBOOT_REQUIRED)
            {
                InstallXInputAllowed = true;
                messageManager.DisplayExecuteBatScriptResult("Success", "Successfully uninstalled XInput support!" + Environment.NewLine + "A reboot of the System is required", "After a reboot of the System, XInput emulation is no longer supported on this PC. If you did this by mistake, reinstall the feature by clicking the 'Install' button." + Environment.NewLine + Environment.NewLine + "Note: a reboot of the System is required!", VistaTaskDialogIcon.Information);
            }
            else
            {
                messageManager.DisplayExecuteBatScriptResult("Error", "Could not uninstalled XInput support because of an unkown error", "Be sure you have administrator permissions on this PC." + Environment.NewLine + "If this error persits, try to open the Command Line, navigate to the DroidJoy installation directory and type:" + Environment.NewLine + Environment.NewLine + "devcon.exe remove Root\\ScpVBus" + Environment.NewLine + Environment.NewLine + "Result code was: " + result, VistaTaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Both ports must lie in 1024–49151 inclusive and must differ. Only then are both saved
        /// together, with an early return. Otherwise one error is shown and both ports revert to
        /// the stored values. For example, 80 gives the invalid-port error, and 8080 for both ports
        /// gives the same-port error. This class passes ports to the connection manager only in
        /// InitApplication.
        /// </summary>
        private void SavePortSettings()
        {
            bool validPort = Port >= 1024 && Port <= 49151;
            bool validBroadcastPort = BroadcastPort >= 1024 && BroadcastPort <= 49151;

            if (validPort && validBroadcastPort)
            {
                if (Port != BroadcastPort)
                {
                    Properties.Settings.Default.ConnectionPort = Port;
                    Properties.Settings.Default.BroadcastPort = BroadcastPort;
                    Properties.Settings.Default.Save();
                    messageManager.DisplayPortsChangedInfo();
                    return;
                }
                else
                    messageManager.DisplaySamePortError();
            }
            else
                messageManager.DisplayInvalidPortError();

            ResetPortSettings();
        }

        /// <summary>
        /// Saves the window preference immediately and shows an info dialog.
        /// </summary>
        private void SaveWindowBehaviour()
        {
            Properties.Settings.Default.ShowWindow = ShowWindow;

            Properties.Settings.Default.Save();
            messageManager.DisplayChangeWindowSettingsInfo();
        }

        /// <summary>
        /// Saves the driver-error preference immediately and shows an info dialog.
        /// </summary>
        private void SaveShowDriverErrorsBehaviour()
        {
            Properties.Settings.Default.ShowDriverErrors = ShowDriverErrorMessagesOnStartup;

            Properties.Settings.Default.Save();
            messageManager.DisplayChangeShowDriverErrorsInfo();
        }

        /// <summary>
        /// Reverts both edited ports to the stored values; the setters' equality guards suppress
        /// notifications when the values already match.
        /// </summary>
        private void ResetPortSettings()
        {
            Port = Properties.Settings.Default.ConnectionPort;
            BroadcastPort = Properties.Settings.Default.BroadcastPort;
        }

        private void ResetShowWindow()
        {
            ShowWindow = Properties.Settings.Default.ShowWindow;
        }

        private void ResetShowDriverErrors()
        {
            ShowDriverErrorMessagesOnStartup = Properties.Settings.Default.ShowDriverErrors;
        }

        /// <summary>
        /// Runs once at startup and again on every connection state change. Each address is queried
        /// once for the null/empty test and again for the text. An empty result leaves the previous
        /// text in place.
        /// </summary>
        private void InterpreteDroidJoyStatus()
        {
            String ip = connectionManager.GetLocalIpAddress();
            String mac = connectionManager.GetLocalBluetoothMacAddress();

            if (ip != null && ip != string.Empty)
            {
                LocalIpAddress = "IP address: " + connectionManager.GetLocalIpAddress();
            }
            if (mac != null && mac != string.Empty)
            {
                LocalBluetoothMacAddress = "BT MAC address: " + connectionManager.GetLocalBluetoothMacAddress();
            }
        }       

        #endregion

        #region Event Handlers

        /// <summary>
        /// An empty message list is ignored. While the main window is Visible or Collapsed, the
        /// messages are joined by newlines, trimmed and shown in a dialog; when it is Hidden, only
        /// a short balloon tip appears.
        /// </summary>
        private void GamepadManager_DeviceExceptionMessages(object sender, DeviceErrorEventArgs e)
        {
            if (e.ExceptionMessages.Count > 0)
            {
                if (App.Current.MainWindow.Visibility == Visibility.Visible || App.Current.MainWindow.Visibility == Visibility.Collapsed)
                {
                    messageManager.DisplayDeviceError(String.Join(Environment.NewLine, e.ExceptionMessages).Trim());
                }
                else
                {
                    messageManager.DisplayBaloonTipInfo("Device error", "Could not acquire all gamepads!");
                }
            }
        }

        /// <summary>
        /// XInputStatus is refreshed whenever driver messages arrive, even when
        /// ShowDriverErrorMessagesOnStartup hides them. The window's visibility picks a dialog or a
        /// balloon tip, as in the device handler.
        /// </summary>
        private void GamepadManager_DriverExceptionMessages(object sender, DriverErrorEventArgs e)
        {
            if (e.ExceptionMessages.Count > 0)
            {
                XInputStatus = gamepadManager.IsXInputAvailable();

                if (App.Current.MainWindow.Visibility == Visibility.Visible || App.Current.MainWindow.Visibility == Visibility.Collapsed)
                {
                    if (ShowDriverErrorMessagesOnStartup)
                        messageManager.DisplayDriverError(String.Join(Environment.NewLine, e.ExceptionMessages).Trim());
                }
                else
                {
                    if (ShowDriverErrorMessagesOnStartup)
                        messageManager.DisplayBaloonTipInfo("Driver error", "Be sure that all drivers were installed correctly!");
                }
            }
        }

        private void GamepadManager_ConfiguredGamepadsChanged(object sender, EventArgs e)
        {
            // Free gamepads are configured minus sessions; for example, 4 configured with 1
            // session gives 3. Unlike the session handlers, this one does not go through
            // uiFactory.
            AvailableGamepads = gamepadManager.GetNumberOfConfiguredGamepads() - sessionManager.CountSessions();
            ServerStatus = gamepadManager.GetNumberOfConfiguredGamepads() > 0 ? "Active" : "Not active";
            BluetoothStatus = connectionManager.IsBluetoothAvailable() ? "Available" : "Not available";
        }

        private void GamepadManager_ConfiguredGamepadsTimeout(object sender, EventArgs e)
        {
            messageManager.DisplayConfigureGamepadsTimeout();
        }

        private void SessionManager_AddSession(object sender, SessionEventArgs e)
        {
            // The body runs through uiFactory on the captured context. The first device added
            // becomes the selection. The "all gamepads in use" text appears once sessions reach
            // the configured count, for example 2 sessions with 2 gamepads.
            uiFactory.StartNew(() =>
            {
                AvailableGamepads = gamepadManager.GetNumberOfConfiguredGamepads() - sessionManager.CountSessions();
                ConnectedDevices.Add(e.Ip);
                if(ConnectedDevices.Count == 1)
                {
                    CurrentConnectedDevice = ConnectedDevices[0];
                }
                if(sessionManager.CountSessions() >= gamepadManager.GetNumberOfConfiguredGamepads())
                    messageManager.DisplayBaloonTipInfo("Connected", string.Format("Client connected successfully!\nAll gamepads are now in use.\n\nAddress: {0}!", e.Ip));
                else
                    messageManager.DisplayBaloonTipInfo("Connected", string.Format("Client connected successfully!\n\nAddress: {0}!", e.Ip));
            });
        }

        private void SessionManager_RemoveSession(object sender, SessionEventArgs e)
        {
            // Also queued on the captured context. Remove has no effect if the Ip is not in the
            // list, and AvailableGamepads is recomputed first either way.
            uiFactory.StartNew(() =>
            {
                AvailableGamepads = gamepadManager.GetNumberOfConfiguredGamepads() - sessionManager.CountSessions();
                ConnectedDevices.Remove(e.Ip);
                // When only one device remains, it is selected. Otherwise a selection of the
                // removed device is cleared, which disables kick-out.
                if (ConnectedDevices.Count == 1)
                {
                    CurrentConnectedDevice = ConnectedDevices[0];
                }
                else if (CurrentConnectedDevice == e.Ip)
                {
                    CurrentConnectedDevice = null;
                }
                messageManager.DisplayBaloonTipInfo("Disconnected", string.Format("Client disconnected!\n\nAddress: {0}!", e.Ip));
            });
        }
        #endregion

        #region Initialize


        private void InitApplication()
        {
            // FromCurrentSynchronizationContext throws InvalidOperationException when the thread
            // has no context, so this view model has to be built on the UI thread.
            uiFactory = new TaskFactory(TaskScheduler.FromCurrentSynchronizationContext());
            messageManager = MessageManager.GetInstance();
            settingsManager = SettingsManager.GetInstance();
            gamepadManager = GamepadManager.GetInstance();
            // The stored ports reach the connection manager only here, at construction time.
            connectionManager = ConnectionManager.GetInstance(gamepadManager, Properties.Settings.Default.ConnectionPort,
                                                             Properties.Settings.Default.BroadcastPort);
            sessionManager = SessionManager.GetInstance(gamepadManager);
        }

        private void InitSettings()
        {
            // Copies the stored values into the editable properties; the ShowWindow and
            // driver-error setters also initialize their "Yes"/"No" texts.
            Port = Properties.Settings.Default.ConnectionPort;
            BroadcastPort = Properties.Settings.Default.BroadcastPort;
            ShowWindow = Properties.Settings.Default.ShowWindow;
            ShowDriverErrorMessagesOnStartup = Properties.Settings.Default.ShowDriverErrors;
        }

        private void InitCommands()
        {
            // Every CanExecute returns true, so the commands are never disabled through ICommand;
            // kickOutDeviceExecute guards itself against an empty selection.
            KickOutDevice = new RelayCommand(kickOutDeviceExecute, () => { return true; });
            EditSettings = new RelayCommand(editSettingsExecute, () => { return true; });
            SaveSettings = new RelayCommand(saveSettingsExecute, () => { return true; });
            CancelEditSettings = new RelayCommand(CancelEditSettingsExecute, () => { return true; });
            InstallXInput = new RelayCommand(InstallXInputExecute, () => { return true; });
            UninstallXInput = new RelayCommand(UninstallXInputExecute, () => { return true; });
        }

        private void InitEvents()
        {
            // The handlers are attached before InitGamepads, so events raised while the gamepads
            // are configured reach them.
            gamepadManager.DeviceExceptionMessages += GamepadManager_DeviceExceptionMessages;
            gamepadManager.DriverExceptionMessages += GamepadManager_DriverExceptionMessages;
            gamepadManager.ConfiguredGamepadsChanged += GamepadManager_ConfiguredGamepadsChanged;
            gamepadManager.ConfiguredGamepadsTimeout += GamepadManager_ConfiguredGamepadsTimeout;

            sessionManager.AddSession += SessionManager_AddSession;
            sessionManager.RemoveSession += SessionManager_RemoveSession;
        }

        private void InitGamepads()
        {
            GamepadSettings gamepadSettings = settingsManager.GetCurrentGamepadSettings();
            // Configures the gamepads from the current stored gamepad settings; the configured
            // count that later steps read depends on this call.
            gamepadManager.ConfigureGamepads(gamepadSettings);
        }

        private void InitConnection()
        {
            // The server starts only when at least one stored gamepad state is PluggedIn and at
            // least one gamepad is configured. With no plugged-in state, nothing happens and no
            // message is shown. The state-change handler is attached only after StartServer and is
            // never detached.
            if (settingsManager.GetCurrentGamepadSettings().GamepadStates.FindAll(state => state.PluggedIn).Count > 0)
            {
                if (gamepadManager.GetNumberOfConfiguredGamepads() > 0)
                {
                    connectionManager.StartServer();
                    InterpreteDroidJoyStatus();
                    connectionManager.OnStateChangeEventHandler += (object sender, EventArgs args) =>
                    {
                        InterpreteDroidJoyStatus();
                    };
                }
                else
                {
                    messageManager.DisplayNoDevicesFreeError();
                }
            }
        }

        private void InitViewModel()
        {
            // Assumes no sessions exist yet, so all configured gamepads count as available.
            ServerStatus = gamepadManager.GetNumberOfConfiguredGamepads() > 0 ? "Active" : "Not active";
            AvailableGamepads = gamepadManager.GetNumberOfConfiguredGamepads();
            BluetoothStatus = connectionManager.IsBluetoothAvailable() ? "Available" : "Not available";
            XInputStatus = gamepadManager.IsXInputAvailable();
        }

        private void InitBaloonTipMessage()
        {
            String title = "Server started";
            String message = "";

            // ServerStatus holds one of the two strings set in InitViewModel, so one branch always
            // replaces the empty message; Bluetooth availability only changes the ending of the
            // success text.
            if (ServerStatus.Equals("Active"))
            {
                message = "DroidJoy server successfully started";
                message = connectionManager.IsBluetoothAvailable() ? message + "." : message + ", but Bluetooth is not available or deactiviated on this PC.";
            }
            else if (ServerStatus.Equals("Not active"))
            {
                title = "Server not working properly";
                message = "DroidJoy server is not working correctly. Please be sure that no other instance of DroidJoy server is currently running.";
            }

            messageManager.DisplayBaloonTipInfo(title, message);
        }

        private void InitTabBarViewModels()
        {
            // This instance becomes the first tab, followed by GamePadViewModel instances numbered
            // 1 to 4.
            tabBarItemViewModels.Add(this);
            tabBarItemViewModels.Add(new GamePadViewModel(1));
            tabBarItemViewModels.Add(new GamePadViewModel(2));
            tabBarItemViewModels.Add(new GamePadViewModel(3));
            tabBarItemViewModels.Add(new GamePadViewModel(4));
        }
        #endregion

    }
}
