/*
 * Manages virtual gamepads through the vGen wrapper. It uses XInput (vXbox) devices on a virtual
 * USB bus when that bus is present, and otherwise vJoy DInput devices whose slots are written into
 * the vjoy driver's registry parameters. ConfigureGamepads is the entry point: it empties both
 * gamepad lists and runs acquisition on a worker thread under a lock, with a timeout that grows
 * after each expiry, then raises error, change or timeout events. Acquisition takes the plugged-in
 * XInput states, pairs state n-1 with device slot n, and builds a GamepadModel holding the device
 * handle and mapping for each slot it claims.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DroidJoyServer.Enum;
using DroidJoyServer.Event;
using DroidJoyServer.Gamepad.Model;
using DroidJoyServer.Setting;
using DroidJoyServer.Util;
using Microsoft.Win32;
using NLog;
using vGenInterfaceWrap;

namespace DroidJoyServer.Gamepad
{
    public partial class GamepadManager : IGamepadManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Native vJoy installer entry points: enable and disable receive the driver version read
        /// through vGen, cast to uint, and refresh_vjoy_specific is called after the registry
        /// device keys are rewritten.
        /// </summary>
        [DllImport("vJoyInstall.dll", SetLastError = true)]
        private static extern bool enable(uint version);
        [DllImport("vJoyInstall.dll", SetLastError = true)]
        private static extern bool disable(uint version);
        [DllImport("vJoyInstall.dll")]
        private static extern void refresh_vjoy_specific(ushort revision);
        /// <summary>
        /// Read directly from vGenInterface.dll for the registry refresh and cast to ushort there.
        /// </summary>
        [DllImport("vGenInterface.dll")]
        private static extern short GetvJoyVersion();
        /// <summary>
        /// Created by GetInstance on first use; the constructor is private, so every caller shares
        /// this manager and its lists.
        /// </summary>
        private static GamepadManager _instance;
        /// <summary>
        /// Half the join wait: ConfigureGamepads waits twice this value, so 120000 ms at first.
        /// </summary>
        private static int _gamepadConfigureTimeoutMs = 60000;
        /// <summary>
        /// Set by ConfigureDInputDevices and read by SetUpDInputDevices, which builds no DInput
        /// models while it is false.
        /// </summary>
        private bool _isDInputAvailable;
        /// <summary>
        /// Set on each XInput setup from whether the virtual bus check returns 0.
        /// </summary>
        private bool _isXInputAvailable;
        private const int GamepadConfigureTimeoutIncreas = 15000;
        private const int GamepadConfigureTimeoutMaxMs = 130000;
        /// <summary>
        /// Slot i is stored under this path with i appended, so slot 1 becomes Device01 and slot 2
        /// Device02.
        /// </summary>
        private const string RegistryDataLocationTemp = @"SYSTEM\CurrentControlSet\Services\vjoy\Parameters\Device0";
        /// <summary>
        /// Names of the registry values that receive the descriptor bytes and their length.
        /// </summary>
        private const string HidReportDesctiptor = "HidReportDesctiptor";
        private const string HidReportDesctiptorSize = "HidReportDesctiptorSize";
        private const int IdPosition = 11;

        /// <summary>
        /// All four events are raised on the thread that called ConfigureGamepads, after the wait
        /// for the worker ends, never from the worker itself.
        /// </summary>
        public event EventHandler<DeviceErrorEventArgs> DeviceExceptionMessages;
        public event EventHandler<DriverErrorEventArgs> DriverExceptionMessages;
        public event EventHandler<EventArgs> ConfiguredGamepadsChanged;
        public event EventHandler<EventArgs> ConfiguredGamepadsTimeout;

        public List<GamepadModel> DInputGamepads { get; private set; }
        public List<GamepadModel> XInputGamepads { get; private set; }

        /// <summary>
        /// Cleared at the start of each acquisition and filled while it runs; after a run that ends
        /// within the wait, these list objects are handed to the event args.
        /// </summary>
        private readonly List<String> _driverErrors = new List<String>();
        private readonly List<String> _deviceErrors = new List<String>();

        /// <summary>
        /// Held for the whole acquisition including the wait, so a second ConfigureGamepads call or
        /// GetNumberOfConfiguredGamepads blocks until the running configuration ends or times out.
        /// </summary>
        private readonly Object _lockObject = new object();

        private GamepadManager()
        {
            DInputGamepads = new List<GamepadModel>();
            XInputGamepads = new List<GamepadModel>();
        }

        public static GamepadManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new GamepadManager();
            }
            return _instance;
        }

        /// <summary>
        /// Acquisition runs on its own thread so it can be abandoned: if it does not end within
        /// twice the current timeout, the thread is aborted, the timeout grows and
        /// ConfiguredGamepadsTimeout is raised; otherwise error and change events follow.
        /// Exceptions thrown by listeners are logged and swallowed.
        /// </summary>
        public void ConfigureGamepads(GamepadSettings gamepadSettings)
        {
            try
            {
                var success = true;

                lock (_lockObject)
                {
                    var aquireThread = new Thread(() =>
                    {
                        try
                        {
                            // Both lists are emptied first, so a run that fails or is aborted
                            // leaves only the models added before that point.
                            ResetGamepadLists();

                            AquireGamepads(gamepadSettings);
                        }
                        catch (ThreadAbortException)
                        {
                            // Reached when Abort below stops the worker after the join wait
                            // expires.
                            Logger.Info("A timout occurred during configuring gamepads.");
                        }
                        catch (Exception)
                        {
                            Logger.Error("An unkown error occurred. Could not aquire gamepads.");
                            // The worker then ends normally, Join succeeds, and this message
                            // reaches listeners through DeviceExceptionMessages.
                            _deviceErrors.Add("An unknown error occurred. Could not acquire the gamepads.");
                        }
                    });

                    aquireThread.Start();

                    // Join returns false when the wait runs out; with the starting value of 60000
                    // that is after 120000 ms.
                    success = aquireThread.Join(_gamepadConfigureTimeoutMs * 2);

                    if (!success)
                    {
                        aquireThread.Abort();
                        // Each timeout raises the timeout by 15000 ms up to 130000, so 60000 becomes
                        // 75000 and the next run waits 150000 ms. The field is static, so the
                        // growth lasts for the whole process.
                        _gamepadConfigureTimeoutMs = _gamepadConfigureTimeoutMs + GamepadConfigureTimeoutIncreas < GamepadConfigureTimeoutMaxMs
                                                        ? _gamepadConfigureTimeoutMs + GamepadConfigureTimeoutIncreas
                                                        : GamepadConfigureTimeoutMaxMs;
                    }
                }

                // Listeners are notified after the lock is released, so other threads can take it
                // while they run.
                if (!success)
                {
                    NotifyConfigureGamepadsTimoutListeners();
                }
                else
                {
                    NotifyGamepadEventListeners();
                }
            }
            catch (Exception)
            {
                Logger.Error("An unkown error occurred during gamepad configuration. Could not notify listeners.");
            }
        }

        /// <summary>
        /// Takes the lock, so it waits for a running configuration and counts both lists at one
        /// consistent point.
        /// </summary>
        public int GetNumberOfConfiguredGamepads()
        {
            lock (_lockObject)
            {
                return DInputGamepads.Count + XInputGamepads.Count;
            }
        }

        private void NotifyConfigureGamepadsTimoutListeners()
        {
            if (ConfiguredGamepadsTimeout != null)
            {
                ConfiguredGamepadsTimeout(this, new EventArgs());
            }
        }

        /// <summary>
        /// Driver errors go first, then device errors, each only when non-empty;
        /// ConfiguredGamepadsChanged is raised on every run that finished in time, even with no
        /// gamepads.
        /// </summary>
        private void NotifyGamepadEventListeners()
        {
            if (_driverErrors.Count > 0 && DriverExceptionMessages != null)
            {
                DriverExceptionMessages(this, new DriverErrorEventArgs(_driverErrors));
            }

            if (_deviceErrors.Count > 0 && DeviceExceptionMessages != null)
            {
                DeviceExceptionMessages(this, new DeviceErrorEventArgs(_deviceErrors));
            }

            if (ConfiguredGamepadsChanged != null)
            {
                ConfiguredGamepadsChanged(this, new EventArgs());
            }
        }

        private void ResetGamepadLists()
        {
            DInputGamepads.Clear();
            XInputGamepads.Clear();
        }

        public bool IsDInputAvailable()
        {
            return _isDInputAvailable;
        }

        public bool IsXInputAvailable()
        {
            return _isXInputAvailable;
        }

        /// <summary>
        /// Calls UnPlugForce on each slot from 1 to the maximum gamepad count, without checking
        /// first whether the slot exists or is owned.
        /// </summary>
        public void UnPlugForceAllXInputDevices()
        {
            var vJoy = new vGenInterfaceWrap.vGen();
            for (uint deviceId = 1; deviceId <= AppUtil.GetMaxNumberOfGamepads(); deviceId++)
            {
                vJoy.UnPlugForce(deviceId);
            }
        }

        private void AquireGamepads(GamepadSettings gamepadSettings)
        {
            // Messages from the previous run are dropped here, on the worker thread.
            _driverErrors.Clear();
            _deviceErrors.Clear();

            //We try always to connect a virtual xinput gamepad first. XInput devices are preferred because they offer more features.

            var configuredXInputDevices =
                gamepadSettings.GamepadStates.FindAll(item => item.Type.Equals(GamepadType.XINPUT) && item.PluggedIn);

            // Only plugged-in states of type XINPUT reach setup; when the bus is missing, the
            // DInput fallback is entered from there using these same states.
            SetUpXInputDevices(configuredXInputDevices);
        }

        /// <summary>
        /// Brings the vJoy driver and its registry slots in line with the given states: it enables
        /// the driver when states exist, disables it when the list is empty, and records DInput
        /// availability for SetUpDInputDevices.
        /// </summary>
        private void ConfigureDInputDevices(List<GamepadState> configuredDInputDevices)
        {
            var vJoy = new vGenInterfaceWrap.vGen();

            //Should DInput devices be installed?
            if (configuredDInputDevices.Count > 0)
            {
                //Try to install the vJoy driver automatically
                if (!vJoy.vJoyEnabled())
                {
                    try
                    {
                        // An exception from the native enable is swallowed; the second vJoyEnabled
                        // check below decides the outcome.
                        enable((uint)vJoy.GetvJoyVersion());
                    }
                    catch (Exception ex)
                    {

                    }
                }

                //Check once again if the vJoy driver could be installed
                if (vJoy.vJoyEnabled())
                {
                    _isDInputAvailable = true;

                    //We have to kind of brute force the DInput devices.
                    //We have to check every deviceId from 1 to max. supported to see if the
                    //devices have to be created or removed
                    for (uint deviceId = 1; deviceId <= AppUtil.GetMaxNumberOfGamepads(); deviceId++)
                    {
                        var deviceExist = false;
                        var deviceFree = false;
                        var deviceOwned = false;

                        vJoy.isDevExist(deviceId, DevType.vJoy, ref deviceExist);
                        vJoy.isDevFree(deviceId, DevType.vJoy, ref deviceFree);
                        vJoy.isDevOwned(deviceId, DevType.vJoy, ref deviceOwned);

                        // now we decide if we should install, enable or remove a virtual device
                        // we use here the vJoy logic to see if a device is installed correctly

                        //If the number of DInput gamepads should be bigger than the deviceId, add the device
                        if (configuredDInputDevices.Count >= deviceId)
                        {
                            // A missing slot within the count rewrites the registry for the whole
                            // count, not just this slot; with 2 states and slot 1 missing, the
                            // keys for slots 1 and 2 are both written.
                            if (!deviceExist && !SetUpDInputDevices(configuredDInputDevices.Count))
                            {
                                _deviceErrors.Add(string.Format("Could not install DInput device {0}.\nBe sure you have started DroidJoy with Administrator permission.", deviceId));
                                Logger.Info(string.Format("Could not install DInput device {0} in 'ConfigureDInputDevices' method.", deviceId));
                            }
                        }

                        //If the number of DInput gamepads is less then the deviceId, remove the device
                        else if (deviceExist && deviceFree | deviceOwned && configuredDInputDevices.Count > 0
                                && !SetUpDInputDevices(configuredDInputDevices.Count))
                        {
                            // Reached when a slot past the count exists and is free or owned (|
                            // binds tighter than &&) and the registry rewrite fails; that rewrite
                            // deletes every slot key before writing slots 1 to count, which is how
                            // extra slots are dropped.
                            _deviceErrors.Add(string.Format("Could not uninstall DInput device {0}.\nBe sure you have started DroidJoy with Administrator permission.", deviceId));
                            Logger.Info(string.Format("Could not uninstall DInput device {0} in 'ConfigureDInputDevices' method.", deviceId));
                        }
                    }
                }
                else
                {
                    _isDInputAvailable = false;
                    _driverErrors.Add("Virtual vJoy driver is not enabled or not installed correctly.");
                }
            }
            else
            {
                //We now shutdown the vJoy driver because it is no longer needed
                if (vJoy.vJoyEnabled())
                {
                    try
                    {
                        // As with enable, failures are swallowed, and DInput is marked unavailable
                        // either way.
                        disable((uint)vJoy.GetvJoyVersion());
                    }
                    catch (Exception ex)
                    {

                    }
                }
                _isDInputAvailable = false;
            }
        }

        /// <summary>
        /// Releases each DInput model's handle; a nonzero result is only logged, and the models
        /// stay in the list.
        /// </summary>
        private void RelinquishAllDInputDevices()
        {
            foreach (var model in DInputGamepads)
            {
                var result = model.Gamepad.RelinquishDev(model.DeviceHandle);
                if (result != 0)
                {
                    Logger.Info(string.Format("Could not relinquish DInput device {0} in 'RelinquishAllDInputDevices' method result code was {1}", model.Index, result));
                }
            }
        }

        /// <summary>
        /// Builds one DInput model for each slot from 1 to the state count, but only after
        /// ConfigureDInputDevices has marked the driver available.
        /// </summary>
        private void SetUpDInputDevices(List<GamepadState> configuredDInputDevices)
        {
            var vJoy = new vGenInterfaceWrap.vGen();

            if (_isDInputAvailable && configuredDInputDevices.Count > 0)
            {
                for (uint deviceId = 1; deviceId <= configuredDInputDevices.Count; deviceId++)
                {
                    var deviceExist = false;
                    var deviceFree = false;
                    var deviceOwned = false;

                    vJoy.isDevExist(deviceId, DevType.vJoy, ref deviceExist);
                    vJoy.isDevFree(deviceId, DevType.vJoy, ref deviceFree);
                    vJoy.isDevOwned(deviceId, DevType.vJoy, ref deviceOwned);

                    // Slot n takes state n-1, so the order of the list decides which configured
                    // gamepad drives which vJoy device.
                    var configuredGamepad = configuredDInputDevices[(int)deviceId - 1];

                    // A slot is used when it is missing, free or owned; only a slot that exists
                    // and is neither free nor owned is reported as taken by another application.
                    if (!deviceExist || deviceFree | deviceOwned)
                    {
                        long axisMax = 0;
                        var handle = 0;
                        uint result = 0;

                        if (!deviceOwned)
                        {
                            // An owned slot is not acquired again; GetDevHandle fetches its handle
                            // instead.
                            result = vJoy.AcquireDev(deviceId, DevType.vJoy, ref handle);
                        }
                        else
                        {
                            result = vJoy.GetDevHandle(deviceId, DevType.vJoy, ref handle);
                        }

                        // The X axis maximum becomes the axis range for the model, and the button
                        // count is read from the device as well.
                        vJoy.GetVJDAxisMax(deviceId, HID_USAGES.HID_USAGE_X, ref axisMax);
                        var gamepadModel = new GamepadModel(deviceId, DevType.vJoy, (uint)configuredGamepad.Index, handle, vJoy,
                                                            vJoy.GetVJDButtonNumber(deviceId), axisMax, configuredGamepad.Mapping);
                        // The model is added even when the acquire or lookup returned a nonzero
                        // code, which is only logged.
                        DInputGamepads.Add(gamepadModel);

                        if (result != 0)
                        {
                            Logger.Info(string.Format("Could not acquire DInput device {0} in 'SetUpDInputDevices' method result code was {1}", deviceId, result));
                        }
                    }
                    else
                    {
                        _deviceErrors.Add(string.Format("DInput device {0} is already owned by another application.", deviceId));
                    }
                }
            }
        }

        /// <summary>
        /// Sets up vXbox slots when the virtual bus is present, and otherwise falls back to vJoy
        /// DInput devices for the same states.
        /// </summary>
        private void SetUpXInputDevices(List<GamepadState> configuredXInputDevices)
        {
            var vJoy = new vGenInterfaceWrap.vGen();

            // The assignment records availability as a side effect: it is true only when
            // isVBusExist returns 0.
            if ((_isXInputAvailable = vJoy.isVBusExist() == 0))
            {
                for (uint deviceId = 1; deviceId <= AppUtil.GetMaxNumberOfGamepads(); deviceId++)
                {
                    var deviceExist = false;
                    var deviceFree = false;
                    var deviceOwned = false;

                    vJoy.isDevExist(deviceId, DevType.vXbox, ref deviceExist);
                    vJoy.isDevFree(deviceId, DevType.vXbox, ref deviceFree);
                    vJoy.isDevOwned(deviceId, DevType.vXbox, ref deviceOwned);

                    // Slots 1 to the state count are claimed for the states in order; slots beyond
                    // it are released if they exist and are owned.
                    if (configuredXInputDevices.Count >= deviceId)
                    {
                        var configuredGamepad = configuredXInputDevices[(int)deviceId - 1];

                        // Free or owned slots are used; any other slot is force-unplugged and
                        // reported, and no model is added for it in this run.
                        if (deviceFree | deviceOwned)
                        {
                            // Fixed for every XInput model: 32767 is the largest signed 16-bit
                            // value and 12 is the button count passed on, unlike the DInput path,
                            // which queries both from the device.
                            long axisMax = 32767;

                            var buttonNumber = 12;

                            var handle = 0;
                            uint result = 0;

                            if (!deviceOwned)
                            {
                                result = vJoy.AcquireDev(deviceId, DevType.vXbox, ref handle);
                            }
                            else
                            {
                                result = vJoy.GetDevHandle(deviceId, DevType.vXbox, ref handle);
                            }

                            var gamepadModel = new GamepadModel(deviceId, DevType.vXbox, (uint)configuredGamepad.Index, handle, vJoy,
                                                                buttonNumber, axisMax, configuredGamepad.Mapping);
                            XInputGamepads.Add(gamepadModel);

                            if (result != 0)
                            {
                                Logger.Info(string.Format("Could not acquire XInput device {0} in 'SetUpDInputDevices' method result code was {1}", deviceId, result));
                            }
                        }
                        else
                        {
                            vJoy.UnPlugForce(deviceId);

                            _deviceErrors.Add(string.Format("XInput device {0} is already owned by another application.", deviceId));
                        }
                    }
                    else if (deviceExist & deviceOwned)
                    {
                        // Releasing owned slots above the count means lowering the number of
                        // gamepads frees the extra vXbox devices.
                        vJoy.UnPlug(deviceId);
                    }
                }
            }
            else
            {
                _driverErrors.Add("Virtual USB Bus to emulate XInput devices is not enabled or not installed correctly.\n" +
                                  "DroidJoy is using virtual DInput gamepad instead." +
                                  "\n\nPlease note: you must calibrate the virtual DInput gamepad in the game you want to play!");

                // The driver and registry setup runs on every configuration, so that a changed
                // number of gamepads gets its device slots. The XInput-configured states are reused
                // as DInput devices.
                ConfigureDInputDevices(configuredXInputDevices);

                // Must run after ConfigureDInputDevices, which sets _isDInputAvailable; in the
                // other order no DInput models would be built.
                SetUpDInputDevices(configuredXInputDevices);
            }
        }

        /// <summary>
        /// Rewrites the vjoy registry entries for count devices and refreshes the driver; returns
        /// false when descriptor data for a slot is null or any step throws, for example without
        /// rights to write under HKEY_LOCAL_MACHINE.
        /// </summary>
        public bool SetUpDInputDevices(int count)
        {
            try
            {
                if (count > 0)
                {
                    // Deleting every slot key first means the loop normally creates each key anew
                    // with CreateSubKey, which opens it writable, and slots above count lose their
                    // entries; with count 0 nothing is deleted or written and only the refresh
                    // runs.
                    deleteVJoyDeviceSubKeys();
                }

                for (var i = 1; i <= count; i++)
                {
                    //Local_Machine\\CurrentControlSet\Services\vjoy\Parameters\Device0
                    RegistryKey keyDevice = Registry.LocalMachine.OpenSubKey(RegistryDataLocationTemp + i);
                    if (keyDevice == null)
                        keyDevice = Registry.LocalMachine.CreateSubKey(RegistryDataLocationTemp + i);
                    using (keyDevice)
                    {
                        byte[] hidReportDescriptor = getVJoyDeviceData(i);
                        // Keys for earlier slots stay written when a later slot has no data, and
                        // the refresh is skipped.
                        if (hidReportDescriptor == null)
                            return false;
                        keyDevice.SetValue(HidReportDesctiptor, hidReportDescriptor);
                        keyDevice.SetValue(HidReportDesctiptorSize, hidReportDescriptor.Length);
                    }
                }
                refresh_vjoy_specific((ushort)GetvJoyVersion());
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void deleteVJoyDeviceSubKeys()
        {
            //Local_Machine\\CurrentControlSet\Services\vjoy\Parameters\Device0
            for (var i = 1; i <= AppUtil.GetMaxNumberOfGamepads(); i++)
            {
                // The false argument makes a missing key no error, so slots that were never
                // created are passed over.
                Registry.LocalMachine.DeleteSubKey(RegistryDataLocationTemp + i, false);
            }
        }
    }
}
