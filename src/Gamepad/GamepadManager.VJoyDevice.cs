using DroidJoyServer.VJoyLogic;

namespace DroidJoyServer.Gamepad
{
    public partial class GamepadManager
    {
        /// <summary>
        /// The HID report descriptor of vJoy device id, as VJoyManager builds it.
        /// </summary>
        private static byte[] getVJoyDeviceData(int id)
        {
            return VJoyManager.getVJoyDeviceData(id);
        }
    }
}
