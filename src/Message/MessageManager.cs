/*
 * Wraps the server's message dialogs in one lazily created instance. Each Display method builds a
 * TaskDialogOptions object and hands it to TaskDialog.Show, while the balloon method goes to a
 * tray icon looked up once from the application resources. Confirmation dialogs take the caller's
 * TaskDialogCallback, so the caller learns the user's choice through that delegate and not through
 * a return value. Dialogs whose text carries anchor tags send link clicks to a shared private
 * handler that launches the link. The instance has to be created after the WPF Application exists,
 * because the constructor reads Application.Current's resources.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using TaskDialogInterop;

namespace DroidJoyServer.Message
{
    public class MessageManager
    {
        /// <summary>
        /// Holds the one shared instance; it stays null until the first GetInstance call creates
        /// it.
        /// </summary>
        private static MessageManager _instance;

        /// <summary>
        /// Null when the application resources have no "TrayIcon" entry; DisplayBaloonTipInfo
        /// checks for that before using it.
        /// </summary>
        private readonly Hardcodet.Wpf.TaskbarNotification.TaskbarIcon _trayIcon;

        private MessageManager()
        {
            // FindResource throws ResourceReferenceKeyNotFoundException when the key is missing;
            // catching it lets the manager still show dialogs, with balloon tips turned into
            // no-ops.
            try
            {
                _trayIcon =
                        (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)Application.Current.FindResource("TrayIcon");

            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                // No dialog method reads the tray icon, so all of them keep working when it is
                // absent.
                _trayIcon = null;
            }
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on every
        /// later call, so the tray icon lookup runs only once.
        /// </summary>
        public static MessageManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new MessageManager();
            }

            return _instance;
        }

        /// <summary>
        /// Asks whether to save the settings of one gamepad. The index is only formatted into the
        /// text, so a gamepadIndex of 2 gives "...your current changes of Gamepad 2?". Nothing is
        /// saved here; the decision reaches the caller through SaveConfigCallback.
        /// </summary>
        public void DisplayConfirmSave(Int32 gamepadIndex, TaskDialogCallback SaveConfigCallback)
        {
            // The footer warns that applying the change drops existing connections, but this
            // method does nothing with connections itself.
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Save changes",
                MainInstruction = "Save current changes?",
                Content = string.Format("Would you really like to save your current changes of Gamepad {0}?",
                                        gamepadIndex),
                CommonButtons = TaskDialogCommonButtons.YesNo,
                MainIcon = VistaTaskDialogIcon.Information,
                FooterText = "All existing connections will be disconnected for the changes to take effect.",
                FooterIcon = VistaTaskDialogIcon.Warning,
                Callback = SaveConfigCallback
            });
        }

        /// <summary>
        /// Same Yes/No layout and footer as DisplayConfirmSave, but for restoring the default
        /// configuration; defaultConfigCallback receives the dialog's notifications and decides
        /// what a Yes answer does.
        /// </summary>
        public void DisplayConfirmDefaultConfig(Int32 gamepadIndex, TaskDialogCallback defaultConfigCallback)
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Restore config",
                MainInstruction = "Resore default config?",
                Content = string.Format("Would you really like to restore the defaut config for Gamepad {0}?",
                                        gamepadIndex),
                CommonButtons = TaskDialogCommonButtons.YesNo,
                MainIcon = VistaTaskDialogIcon.Information,
                FooterText = "All existing connections will be disconnected for the changes to take effect.",
                FooterIcon = VistaTaskDialogIcon.Warning,
                Callback = defaultConfigCallback
            });
        }

        /// <summary>
        /// Confirms installing XInput support, with a Warning main icon and a note that
        /// administrator rights are needed. Neither elevation nor installation happens here, only
        /// in whatever InstallXInputCallback does.
        /// </summary>
        public void DisplayConfirmInstallXInput(TaskDialogCallback InstallXInputCallback)
        {
            TaskDialog.Show(new TaskDialogOptions()
            {
                Title = "Install XInput support",
                MainInstruction = "Would you really like to install XInput support?" + Environment.NewLine +
                                  "- RECOMMENDED -",
                Content =
                    "If you install XInput support you will be able to emulate Xbox gamepads on your PC!" +
                    Environment.NewLine + Environment.NewLine + "Note: you need administrator permissions to perform this action",
                CommonButtons = TaskDialogCommonButtons.YesNo,
                MainIcon = VistaTaskDialogIcon.Warning,
                FooterText = "All existing connections will be disconnected for the changes to take effect.",
                FooterIcon = VistaTaskDialogIcon.Warning,
                Callback = InstallXInputCallback
            });
        }

        /// <summary>
        /// Mirror of DisplayConfirmInstallXInput for uninstalling; the text marks it as not
        /// recommended, and UninstallXInputCallback decides what a Yes answer does.
        /// </summary>
        public void DisplayConfirmUninstallXInput(TaskDialogCallback UninstallXInputCallback)
        {
            TaskDialog.Show(new TaskDialogOptions()
            {
                Title = "Uninstall XInput support",
                MainInstruction = "Would you really like to uninstall XInput support?" + Environment.NewLine +
                                  "- NOT RECOMMENDED -",
                Content =
                    "If you uninstall the XInput support you will no longer be able to emulate gamepads on your PC! The DroidJoy server will not work anymore." +
                    Environment.NewLine + Environment.NewLine + "Note: you need administrator permissions to perform this action",
                CommonButtons = TaskDialogCommonButtons.YesNo,
                MainIcon = VistaTaskDialogIcon.Warning,
                FooterText = "All existing connections will be disconnected for the changes to take effect.",
                FooterIcon = VistaTaskDialogIcon.Warning,
                Callback = UninstallXInputCallback
            });
        }

        /// <summary>
        /// Shows the outcome of running a batch script. The caller chooses every text and the icon,
        /// and status becomes the window title. There is no callback, so the single custom OK
        /// button only closes the dialog.
        /// </summary>
        public void DisplayExecuteBatScriptResult(String status, string mainInstruction, string content,
                                              VistaTaskDialogIcon icon)
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = status,
                MainInstruction = mainInstruction,
                Content = content,
                CustomButtons = new String[] { "OK" },
                MainIcon = icon
            });
        }

        /// <summary>
        /// Reports that not all gamepads could be acquired. The error argument is shown as the
        /// body, while the hint about other running instances sits in ExpandedInfo, which the user
        /// has to expand to see.
        /// </summary>
        public void DisplayDeviceError(String error)
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Device error",
                MainInstruction = "Could not acquire all gamepads!",
                Content = error,
                ExpandedInfo =
                    "Please be sure that no other DroidJoy server instance is currently running and no other application is using one of the virtual gamepads!",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Error,
                FooterText = "Try to close all other running DroidJoy server instances and restart the application.",
                FooterIcon = VistaTaskDialogIcon.Information,
            });
        }

        /// <summary>
        /// Reports a failure to start the virtual gamepad drivers. Both the expanded info and the
        /// footer contain anchor tags, and HelpHyperlink_Callback turns clicks on them into
        /// launches of the linked address.
        /// </summary>
        public void DisplayDriverError(String error)
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Driver error",
                MainInstruction = "Could not initiate all virtual gamepad drivers!",
                Content = error,
                ExpandedInfo =
                    "Please be sure that the virtual gamepad driver called ScpVbus is installed correctly! If you are using Windows 7 be sure you have installed the <a href=\"https://www.microsoft.com/accessories/en-gb/d/xbox-360-controller-for-windows\">Xbox 360 Controller driver</a> in order to emulate XInput devices.",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Error,
                FooterText = "Please be sure no other application is blocking the DroidJoy server. If this error persists please visit the <a href=\"https://droidjoy.example/wiki/Troubleshooting\">DroidJoy Server troubleshooting page</a> for further help.",
                FooterIcon = VistaTaskDialogIcon.Information,
                Callback = HelpHyperlink_Callback
            });
        }

        /// <summary>
        /// Shown when no free gamepad is left; it takes no arguments and, like the driver error,
        /// wires its footer links to HelpHyperlink_Callback.
        /// </summary>
        public void DisplayNoDevicesFreeError()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "No free gamepads available",
                MainInstruction = "Currently there are no free gamepads available!",
                Content =
                    "Please be sure that no other DroidJoy server instance is currently running and that the virtual gamepad driver is installed correctly!",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Error,
                FooterText = "If you are receiving this message constantly please have a look at <a href=\"https://www.google.com\">www.google.com</a> or contact me at support@droidjoy.example.",
                FooterIcon = VistaTaskDialogIcon.Warning,
                Callback = HelpHyperlink_Callback
            });
        }

        /// <summary>
        /// Only states the rule that the connection port and the broadcast port must differ; the
        /// comparison itself is done by the caller.
        /// </summary>
        public void DisplaySamePortError()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Use different Ports",
                MainInstruction = "Connection Port and Broadcast port must be different!",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Warning
            });
        }

        /// <summary>
        /// Displays the accepted range of 1024 to 49151. The range check lives with the caller, so
        /// changing the allowed range means changing both that check and this text.
        /// </summary>
        public void DisplayInvalidPortError()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Use valid Ports",
                MainInstruction = "Please use a valid Port between 1024 and 49151!",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Warning
            });
        }

        /// <summary>
        /// Attributes a failed configuration save to missing administrator rights; nothing here
        /// inspects the real cause of the failure.
        /// </summary>
        public void DisplayCouldNotSaveGamepadSettingsError()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Save configuration error",
                MainInstruction = "Could not save configuration!",
                Content = "You must have administrative privileges to perform this action.",
                FooterText = "Be sure you have sufficient rights on your PC and you have started the DroidJoy server with Administrator privileges!",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Warning
            });
        }

        /// <summary>
        /// Reports a timeout while configuring gamepads; the footer link is opened through
        /// HelpHyperlink_Callback.
        /// </summary>
        public void DisplayConfigureGamepadsTimeout()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Configure Gamepads Timout",
                MainInstruction = "A timout occurred while configuring gamepads!",
                Content = "Please be sure you have installed the lastest official Micrsoft Xbox 360 driver!",
                MainIcon = VistaTaskDialogIcon.Warning,
                CustomButtons = new string[] { "OK" },
                FooterText =
                    "On Windows 8 and above the Xbox 360 driver is installed automatically, otherwhise download it from <a href=\"https://www.microsoft.com/accessories/en-gb/d/xbox-360-controller-for-windows\">here</a>.",
                FooterIcon = VistaTaskDialogIcon.Information,
                Callback = HelpHyperlink_Callback
            });
        }

        /// <summary>
        /// This method and the next two are plain success notices with a single OK button and no
        /// callback, so they only inform the user.
        /// </summary>
        public void DisplayChangeWindowSettingsInfo()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Successful",
                MainInstruction = "Changed window behaviour successfully",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Information
            });
        }

        public void DisplayChangeShowDriverErrorsInfo()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Successful",
                MainInstruction = "Changed show driver errors on startup behaviour successfully",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Information
            });
        }

        /// <summary>
        /// Unlike the other two notices, it tells the user a restart is needed; this dialog does
        /// not apply the new port values.
        /// </summary>
        public void DisplayPortsChangedInfo()
        {
            TaskDialog.Show(new TaskDialogOptions
            {
                Title = "Successful",
                MainInstruction = "Changed ports successfully",
                Content = "Please restart the DroidJoy server so that the changes can take effect",
                CustomButtons = new String[] { "OK" },
                MainIcon = VistaTaskDialogIcon.Information
            });
        }

        /// <summary>
        /// Shared notification handler for dialogs with links. It reacts only to HyperlinkClicked
        /// and returns false for every notification, including the ones it ignores.
        /// </summary>
        private Boolean HelpHyperlink_Callback(IActiveTaskDialog dialog,
                                              VistaTaskDialogNotificationArgs args, Object callbackData)
        {
            var notification = args.Notification;

            if (notification == VistaTaskDialogNotification.HyperlinkClicked)
            {
                try
                {
                    // Process.Start with the link text asks the shell to open it, normally in the
                    // default browser.
                    Process.Start(args.Hyperlink);
                }
                catch (Exception)
                {
                    // Any launch failure, such as no registered handler, falls back to a plain
                    // message box that shows the address so the user can open it by hand.
                    System.Windows.MessageBox.Show(
                        "Could not open Browser." + Environment.NewLine +
                        "Please open your Browser manually and visit \"" + args.Hyperlink + "\"");
                }
            }

            return false;
        }

        /// <summary>
        /// Shows an info balloon on the tray icon. When no icon was found at construction, the
        /// null-conditional call skips ShowBalloonTip and nothing happens.
        /// </summary>
        public void DisplayBaloonTipInfo(string title, string text)
        {
            _trayIcon?.ShowBalloonTip(title, text, BalloonIcon.Info);
        }
    }
}
