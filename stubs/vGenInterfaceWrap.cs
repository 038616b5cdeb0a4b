// Stand-in for the vGen SDK's C# wrapper (vGenInterface.dll), the virtual gamepad driver: no
// registry serves it and no driver runs here. It keeps one in-memory driver state per process,
// shared by every vGen instance: the XInput bus with four slots, and the vJoy devices 1 to 4 of
// 14 buttons and axis maximum 32767. On a Windows PC with the drivers, the real wrapper goes in
// its place.
using System.Collections.Generic;
using System.Linq;

public enum DevType
{
    vJoy,
    vXbox
}

public enum HID_USAGES
{
    HID_USAGE_X = 0x30,
    HID_USAGE_Y = 0x31,
    HID_USAGE_RX = 0x33,
    HID_USAGE_RY = 0x34
}

namespace vGenInterfaceWrap
{
    /// <summary>
    /// One virtual device of the stand-in driver and what was last set on it.
    /// </summary>
    public class VirtualDevice
    {
        public VirtualDevice(DevType type, uint id, int buttonCount, uint[] axes)
        {
            Type = type;
            Id = id;
            ButtonCount = buttonCount;
            AxisNumbers = axes;
        }

        public DevType Type { get; private set; }
        public uint Id { get; private set; }
        public int ButtonCount { get; private set; }
        public uint[] AxisNumbers { get; private set; }
        public bool Exists { get; internal set; }
        public bool Owned { get; internal set; }
        public int Handle { get; internal set; }
        public Dictionary<uint, bool> Buttons { get; } = new Dictionary<uint, bool>();
        public Dictionary<uint, float> Axes { get; } = new Dictionary<uint, float>();
        public float Pov { get; internal set; } = -1;

        internal void Reset()
        {
            Buttons.Clear();
            Axes.Clear();
            Pov = -1;
        }
    }

    public class vGen
    {
        private const uint Success = 0;
        private const uint ErrorNotFound = 1;
        private const uint ErrorBusy = 2;
        private const uint ErrorNoBus = 3;
        private const int MaxVJoyAxis = 32767;
        private static readonly object Lock = new object();
        private static readonly List<VirtualDevice> Devices = new List<VirtualDevice>();
        private static int _nextHandle;

        /// <summary>The first state: the bus there with its slots free, the vJoy devices free.</summary>
        static vGen()
        {
            VBusExists = true;
            for (uint id = 1; id <= 4; id++)
            {
                Devices.Add(new VirtualDevice(DevType.vXbox, id, 10, new uint[] { 1, 2, 3, 4, 5, 6 }));
                Devices.Add(new VirtualDevice(DevType.vJoy, id, 14, new uint[] { 1, 2, 4, 5 }) { Exists = true });
            }
        }

        /// <summary>Whether the virtual XInput bus is installed; a test may take it away.</summary>
        public static bool VBusExists { get; set; }

        /// <summary>The state of one device, as a test reads it.</summary>
        public static VirtualDevice Device(DevType type, uint id)
        {
            lock (Lock)
            {
                return Devices.FirstOrDefault(d => d.Type == type && d.Id == id);
            }
        }

        private static VirtualDevice ByHandle(int handle)
        {
            return Devices.FirstOrDefault(d => d.Owned && d.Handle == handle);
        }

        private static bool IsPresent(VirtualDevice device)
        {
            return device != null && (device.Type == DevType.vJoy || VBusExists);
        }

        public bool vJoyEnabled()
        {
            return true;
        }

        public short GetvJoyVersion()
        {
            return 0x218;
        }

        public uint isVBusExist()
        {
            return VBusExists ? Success : ErrorNoBus;
        }

        public uint isDevExist(uint id, DevType type, ref bool exist)
        {
            lock (Lock)
            {
                var device = Device(type, id);
                exist = IsPresent(device) && device.Exists;
                return Success;
            }
        }

        public uint isDevFree(uint id, DevType type, ref bool free)
        {
            lock (Lock)
            {
                var device = Device(type, id);
                // A vXbox slot is free while nothing is plugged into it; a vJoy device while it
                // exists and nobody owns it.
                free = IsPresent(device) && !device.Owned && (type == DevType.vXbox ? !device.Exists : device.Exists);
                return Success;
            }
        }

        public uint isDevOwned(uint id, DevType type, ref bool owned)
        {
            lock (Lock)
            {
                var device = Device(type, id);
                owned = IsPresent(device) && device.Owned;
                return Success;
            }
        }

        public uint AcquireDev(uint id, DevType type, ref int handle)
        {
            lock (Lock)
            {
                var device = Device(type, id);
                if (!IsPresent(device) || (type == DevType.vJoy && !device.Exists))
                {
                    return ErrorNotFound;
                }
                if (device.Owned || (type == DevType.vXbox && device.Exists))
                {
                    return ErrorBusy;
                }

                device.Exists = true;
                device.Owned = true;
                device.Handle = ++_nextHandle;
                device.Reset();
                handle = device.Handle;
                return Success;
            }
        }

        public uint GetDevHandle(uint id, DevType type, ref int handle)
        {
            lock (Lock)
            {
                var device = Device(type, id);
                if (!IsPresent(device) || !device.Owned)
                {
                    return ErrorNotFound;
                }
                handle = device.Handle;
                return Success;
            }
        }

        public uint RelinquishDev(int handle)
        {
            lock (Lock)
            {
                var device = ByHandle(handle);
                if (device == null)
                {
                    return ErrorNotFound;
                }
                device.Owned = false;
                // A relinquished vXbox pad is unplugged from the bus.
                device.Exists = device.Type == DevType.vJoy;
                device.Reset();
                return Success;
            }
        }

        public uint UnPlug(uint id)
        {
            lock (Lock)
            {
                var device = Device(DevType.vXbox, id);
                if (device == null || !device.Owned)
                {
                    return ErrorNotFound;
                }
                return UnPlugForce(id);
            }
        }

        public uint UnPlugForce(uint id)
        {
            lock (Lock)
            {
                var device = Device(DevType.vXbox, id);
                if (device == null)
                {
                    return ErrorNotFound;
                }
                device.Exists = false;
                device.Owned = false;
                device.Reset();
                return Success;
            }
        }

        public bool GetVJDAxisMax(uint id, HID_USAGES usage, ref long maxValue)
        {
            var device = Device(DevType.vJoy, id);
            if (!IsPresent(device) || !device.Exists)
            {
                return false;
            }
            maxValue = MaxVJoyAxis;
            return true;
        }

        public int GetVJDButtonNumber(uint id)
        {
            var device = Device(DevType.vJoy, id);
            return IsPresent(device) && device.Exists ? device.ButtonCount : 0;
        }

        public bool ResetVJD(uint id)
        {
            return ResetDevice(Device(DevType.vJoy, id));
        }

        public bool ResetController(uint id)
        {
            return ResetDevice(Device(DevType.vXbox, id));
        }

        /// <summary>Resets every device that this process owns.</summary>
        public bool ResetAll()
        {
            lock (Lock)
            {
                foreach (var device in Devices.Where(d => d.Owned))
                {
                    device.Reset();
                }
                return true;
            }
        }

        private static bool ResetDevice(VirtualDevice device)
        {
            lock (Lock)
            {
                if (device == null || !device.Owned)
                {
                    return false;
                }
                device.Reset();
                return true;
            }
        }

        public uint SetDevButton(int handle, uint button, bool pressed)
        {
            lock (Lock)
            {
                var device = ByHandle(handle);
                if (device == null || button < 1 || button > device.ButtonCount)
                {
                    return ErrorNotFound;
                }
                device.Buttons[button] = pressed;
                return Success;
            }
        }

        /// <summary>Axis 1 to 6 are X, Y, Z, RX, RY and RZ; the value is a percentage.</summary>
        public uint SetDevAxis(int handle, uint axis, float value)
        {
            lock (Lock)
            {
                var device = ByHandle(handle);
                if (device == null || !device.AxisNumbers.Contains(axis))
                {
                    return ErrorNotFound;
                }
                device.Axes[axis] = value;
                return Success;
            }
        }

        /// <summary>The value is a share of a full turn from 0 to 100, or -1 for centred.</summary>
        public uint SetDevPov(int handle, uint pov, float value)
        {
            lock (Lock)
            {
                var device = ByHandle(handle);
                if (device == null || pov != 1)
                {
                    return ErrorNotFound;
                }
                device.Pov = value;
                return Success;
            }
        }
    }
}
