using System.Collections.Generic;

namespace DroidJoyServer.Setting
{
    /// <summary>
    /// Maps each 1-based button a client sends, by position in Buttons, to a gamepad button.
    /// </summary>
    public class ButtonMapping
    {
        public List<Button> Buttons { get; set; }
    }
}
