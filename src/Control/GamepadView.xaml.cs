using System.Windows.Controls;

namespace DroidJoyServer.Control
{
    /// <summary>
    /// Interaction logic for GamepadView.xaml
    /// </summary>
    public partial class GamepadView : UserControl
    {
        /// <summary>
        /// Builds the view from GamepadView.xaml: the PluggedCheckBox, a choice of gamepad button for
        /// each button the phone sends, and the Save and Default buttons.
        /// </summary>
        public GamepadView()
        {
            InitializeComponent();
        }
    }
}
