using DroidJoyServer.Enum;

namespace DroidJoyServer.Setting
{
    /// <summary>
    /// The stored state of one gamepad: its 1-based index, type, plug state and button mapping.
    /// </summary>
    public class GamepadState
    {
        public int Index { get; set; }
        public GamepadType Type { get; set; }
        public bool PluggedIn { get; set; }
        public ButtonMapping Mapping { get; set; }
    }
}
