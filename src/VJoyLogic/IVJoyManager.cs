/*
 * Describes a joystick manager that exposes its joystick list, setup and device count operations,
 * and events that report device and driver errors to subscribers.
 */
using System;
using System.Collections.Generic;
using DroidJoyServer.Events;
using DroidJoyServer.VJoyLogic.VJoyContainer;

namespace DroidJoyServer.VJoyLogic
{
    public interface IVJoyManager
    {
        event EventHandler<VJoyDeviceErrorEventArgs> DeviceExceptionMessages;
        event EventHandler<VJoyDriverErrorEventArgs> DriverExceptionMessages;

        List<VJoyModel> Joysticks { get; }

        void ConfigureJoysticks();
        bool SetUpDevices(int count);
        int GetNumberOfGamepadDevices();
    }
}
