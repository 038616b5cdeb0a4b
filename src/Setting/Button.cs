using DroidJoyServer.Enum;

namespace DroidJoyServer.Setting
{
    /// <summary>
    /// One entry of a button mapping: the client's button index and the gamepad button it drives.
    /// </summary>
    public class Button
    {
        public int Index { get; set; }
        public GamepadButtonType Value { get; set; }
    }
}
