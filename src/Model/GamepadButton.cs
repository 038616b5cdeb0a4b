using System.Windows.Media.Imaging;
using DroidJoyServer.Enum;

namespace DroidJoyServer.Model
{
    /// <summary>
    /// One choice of the gamepad view's button mapping: its position, gamepad button and image.
    /// </summary>
    public class GamepadButton
    {
        public GamepadButton(int index, GamepadButtonType gamepadButtonType, BitmapImage image)
        {
            Index = index;
            GamepadButtonType = gamepadButtonType;
            Image = image;
        }

        public int Index { get; private set; }
        public GamepadButtonType GamepadButtonType { get; private set; }
        public BitmapImage Image { get; private set; }
    }
}
