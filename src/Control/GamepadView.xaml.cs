using System.Windows.Controls;

namespace DroidJoyServer.Control
{
    /// <summary>
    /// Interaction logic for GamepadView.xaml
    /// </summary>
    public partial class GamepadView : UserControl
    {
        /// <summary>
        /// Builds the view from GamepadView.xaml, which holds a single PluggedCheckBox.
        /// </summary>
        public GamepadView()
        {
            InitializeComponent();
        }
    }
}
