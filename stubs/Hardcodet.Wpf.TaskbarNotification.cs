// Stand-in for Hardcodet.NotifyIcon.Wpf, the WPF tray icon: no registry serves it. It shows the
// icon in the notification area through Windows Forms' NotifyIcon, shows balloons there, and opens
// its ContextMenu, with its DataContext, on a right click. On Windows the real library can go in
// its place.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private const int BalloonTimeoutMs = 5000;
        private readonly NotifyIcon _notifyIcon;

        public TaskbarIcon()
        {
            _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Visible = true };
            _notifyIcon.MouseUp += NotifyIcon_MouseUp;
        }

        /// <summary>The text shown when the mouse rests on the icon.</summary>
        public string ToolTipText
        {
            get { return _notifyIcon.Text; }
            set { _notifyIcon.Text = value; }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            var icon = symbol == BalloonIcon.Info ? ToolTipIcon.Info
                     : symbol == BalloonIcon.Warning ? ToolTipIcon.Warning
                     : symbol == BalloonIcon.Error ? ToolTipIcon.Error
                     : ToolTipIcon.None;
            _notifyIcon.ShowBalloonTip(BalloonTimeoutMs, title, message, icon);
        }

        private void NotifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || ContextMenu == null)
            {
                return;
            }

            ContextMenu.DataContext = DataContext;
            ContextMenu.IsOpen = true;
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
