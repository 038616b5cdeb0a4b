/*
 * Builds the about window and shows the executing assembly's version number in its version text.
 */
using System.Reflection;

namespace DroidJoyServer {
    /// <summary>
    ///     Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow {
        public AboutWindow() {
            InitializeComponent();
            txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
