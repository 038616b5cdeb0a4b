// Stand-in for the older vJoy SDK's C# wrapper (vJoyInterfaceWrap.dll), which the vJoy-era
// classes call: no registry serves it and no driver runs here. A plain in-memory driver with the
// devices 1 to 4 of 14 buttons and axis maximum 32767, one state per process. On a Windows PC with
// the vJoy driver, the real wrapper goes in its place.
using System.Collections.Generic;

public enum VjdStat
{
    VJD_STAT_OWN,
    VJD_STAT_FREE,
    VJD_STAT_BUSY,
    VJD_STAT_MISS,
    VJD_STAT_UNKN
}

namespace vJoyInterfaceWrap
{
    public class vJoy
    {
        private static readonly object Lock = new object();
        private static readonly HashSet<uint> Owned = new HashSet<uint>();
        private static readonly Dictionary<uint, Dictionary<string, int>> Values = new Dictionary<uint, Dictionary<string, int>>();

        private static bool Exists(uint id)
        {
            return id >= 1 && id <= 4;
        }

        public bool vJoyEnabled()
        {
            return true;
        }

        public VjdStat GetVJDStatus(uint id)
        {
            lock (Lock)
            {
                if (!Exists(id))
                {
                    return VjdStat.VJD_STAT_MISS;
                }
                return Owned.Contains(id) ? VjdStat.VJD_STAT_OWN : VjdStat.VJD_STAT_FREE;
            }
        }

        public bool AcquireVJD(uint id)
        {
            lock (Lock)
            {
                return Exists(id) && (Owned.Contains(id) || Owned.Add(id));
            }
        }

        public bool GetVJDAxisMax(uint id, HID_USAGES usage, ref long maxValue)
        {
            if (!Exists(id))
            {
                return false;
            }
            maxValue = 32767;
            return true;
        }

        public int GetVJDButtonNumber(uint id)
        {
            return Exists(id) ? 14 : 0;
        }

        public bool ResetVJD(uint id)
        {
            lock (Lock)
            {
                Values.Remove(id);
                return Owned.Contains(id);
            }
        }

        public bool SetBtn(bool pressed, uint id, uint button)
        {
            return Set(id, "button" + button, pressed ? 1 : 0);
        }

        public bool SetContPov(int value, uint id, uint pov)
        {
            return Set(id, "pov" + pov, value);
        }

        public bool SetAxis(int value, uint id, HID_USAGES usage)
        {
            return Set(id, usage.ToString(), value);
        }

        private static bool Set(uint id, string control, int value)
        {
            lock (Lock)
            {
                if (!Owned.Contains(id))
                {
                    return false;
                }
                if (!Values.ContainsKey(id))
                {
                    Values[id] = new Dictionary<string, int>();
                }
                Values[id][control] = value;
                return true;
            }
        }
    }
}
