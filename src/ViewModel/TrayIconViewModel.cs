using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace DroidJoyServer.ViewModel
{
    /// <summary>
    /// Provides the commands of the tray icon.
    /// </summary>
    class TrayIconViewModel : ViewModelBase
    {
        #region Commands

        /// <summary>
        /// Shows the main window, if it is hidden.
        /// </summary>
        public ICommand ShowWindowCommand
        {
            get
            {
                // A new command object is built on each get. CanExecute reads the window state
                // live, so Show is allowed only while the window is hidden.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => Application.Current.MainWindow.Visibility == Visibility.Hidden,
                    CommandAction = () => {
                        Application.Current.MainWindow.Show();
                        // The window state is restored after Show, so a minimized window comes
                        // back at normal size.
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                        Application.Current.MainWindow.Activate(); 
                    }
                };
            }
        }

        /// <summary>
        /// Hides the main window. This command is only enabled if a window is open.
        /// </summary>
        public ICommand HideWindowCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () => Application.Current.MainWindow.Hide(),
                    CanExecuteFunc = () => Application.Current.MainWindow.Visibility == Visibility.Visible
                };
            }
        }

        /// <summary>
        /// Shuts down the application.
        /// </summary>
        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand { CommandAction = () => {
                        // The main window is hidden before shutdown. The null check covers a
                        // shutdown that happens before a main window exists.
                        Window mainWindow = Application.Current.MainWindow;
                        if (mainWindow != null)
                            mainWindow.Visibility = Visibility.Hidden;
                        Application.Current.Shutdown(); }
                };
            }
        }

        #endregion
    }
}
