// Stand-in for TaskDialogInterop, the WPF task dialog library: no registry serves it. It shows the
// options through System.Windows.MessageBox (Yes and No for YesNo, else OK) and hands the clicked
// button to Callback as ButtonClicked. On Windows the real library can go in its place.
using System.Linq;
using System.Windows;

namespace TaskDialogInterop
{
    public enum TaskDialogCommonButtons
    {
        None,
        YesNo
    }

    public enum VistaTaskDialogIcon
    {
        None,
        Information,
        Warning,
        Error
    }

    /// <summary>The numbers are those of the dialog result ids of Windows.</summary>
    public enum TaskDialogSimpleResult
    {
        None = 0,
        Ok = 1,
        Yes = 6,
        No = 7
    }

    public enum VistaTaskDialogNotification
    {
        ButtonClicked,
        HyperlinkClicked
    }

    public interface IActiveTaskDialog
    {
    }

    public class VistaTaskDialogNotificationArgs
    {
        public VistaTaskDialogNotification Notification { get; set; }
        public int ButtonId { get; set; }
        public string Hyperlink { get; set; }
    }

    public delegate bool TaskDialogCallback(IActiveTaskDialog dialog, VistaTaskDialogNotificationArgs args,
                                            object callbackData);

    public class TaskDialogOptions
    {
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string ExpandedInfo { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public string[] CustomButtons { get; set; }
        public VistaTaskDialogIcon MainIcon { get; set; }
        public VistaTaskDialogIcon FooterIcon { get; set; }
        public TaskDialogCallback Callback { get; set; }
    }

    public static class TaskDialog
    {
        public static void Show(TaskDialogOptions options)
        {
            // In this stub ExpandedInfo appears inline with the rest of the text, unlike a task
            // dialog, which shows it behind an expander; CustomButtons and FooterIcon are ignored.
            var text = string.Join("\n\n", new[] { options.MainInstruction, options.Content, options.ExpandedInfo, options.FooterText }
                                               .Where(part => !string.IsNullOrEmpty(part)));
            var yesNo = options.CommonButtons == TaskDialogCommonButtons.YesNo;
            var image = options.MainIcon == VistaTaskDialogIcon.Information ? MessageBoxImage.Information
                      : options.MainIcon == VistaTaskDialogIcon.Warning ? MessageBoxImage.Warning
                      : options.MainIcon == VistaTaskDialogIcon.Error ? MessageBoxImage.Error
                      : MessageBoxImage.None;

            var clicked = MessageBox.Show(text, options.Title, yesNo ? MessageBoxButton.YesNo : MessageBoxButton.OK, image);
            var result = clicked == MessageBoxResult.Yes ? TaskDialogSimpleResult.Yes
                       : clicked == MessageBoxResult.No ? TaskDialogSimpleResult.No
                       : TaskDialogSimpleResult.Ok;

            // The callback's dialog argument is null in this stub, unlike the library, which
            // passes the open dialog.
            options.Callback?.Invoke(null, new VistaTaskDialogNotificationArgs
            {
                Notification = VistaTaskDialogNotification.ButtonClicked,
                ButtonId = (int) result
            }, null);
        }
    }
}
