using DroidJoyServer.Setting;
using vGenInterfaceWrap;

namespace DroidJoyServer.Gamepad.Model
{
    /// <summary>
    /// One virtual gamepad as GamepadManager acquired it: its device id and type, the index of its
    /// settings, the device handle and the vGen it was acquired through.
    /// </summary>
    public class GamepadModel
    {
        public GamepadModel(uint id, DevType gamepadType, uint index, int deviceHandle, vGen gamepad,
                            int buttonNumber, long maxVal, ButtonMapping buttonMapping)
        {
            Id = id;
            GamepadType = gamepadType;
            Index = index;
            DeviceHandle = deviceHandle;
            Gamepad = gamepad;
            ButtonNumber = buttonNumber;
            MaxVal = maxVal;
            ButtonMapping = buttonMapping;
        }

        public uint Id { get; private set; }
        public DevType GamepadType { get; private set; }
        public uint Index { get; private set; }
        /// <summary>
        /// Replaced when the device is acquired again.
        /// </summary>
        public int DeviceHandle { get; set; }
        public vGen Gamepad { get; private set; }
        public int ButtonNumber { get; private set; }
        public long MaxVal { get; private set; }
        public ButtonMapping ButtonMapping { get; private set; }
    }
}
