using System.Collections.Generic;

namespace DroidJoyServer.Setting
{
    /// <summary>
    /// The gamepad settings that SettingsManager keeps in GamepadSettings.xml, one state a gamepad.
    /// </summary>
    public class GamepadSettings
    {
        public List<GamepadState> GamepadStates { get; set; }
    }
}
