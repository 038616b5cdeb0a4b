using System;
using System.Collections.Generic;
using DroidJoyServer.Event;
using DroidJoyServer.Setting;
using DroidJoyServer.Gamepad.Model;

namespace DroidJoyServer.Gamepad
{
    /// <summary>
    /// Owns the virtual controllers for both input standards and reports unplugs, configuration
    /// changes and timeouts through events.
    /// </summary>
    public interface IGamepadManager
    {
        /// <summary>
        /// Triggers when gamepad is unplugged from DirectInput pool.
        /// </summary>
        event EventHandler<DeviceErrorEventArgs> DeviceExceptionMessages;

        /// <summary>
        /// Triggers when gamepad is unplugged from XInput pool.
        /// </summary>
        event EventHandler<DriverErrorEventArgs> DriverExceptionMessages;

        /// <summary>
        /// Triggers when configured gamepad has changed.
        /// </summary>
        event EventHandler<EventArgs> ConfiguredGamepadsChanged;

        /// <summary>
        /// Triggers when all configured gamepads have been unplugged for a maximum period of time.
        /// </summary>
        event EventHandler<EventArgs> ConfiguredGamepadsTimeout;

        /// <summary>
        /// Retrieves all available DirectInput gamepads.
        /// </summary>
        List<GamepadModel> DInputGamepads { get; }

        /// <summary>
        /// Retrieves all available XInput gamepads.
        /// </summary>
        List<GamepadModel> XInputGamepads { get; }

        /// <summary>
        /// Detects whether DirectInput is available.
        /// </summary>
        /// <returns>True if DirectInput is available, else false.</returns>
        bool IsDInputAvailable();

        /// <summary>
        /// Detects whether XInput is available.
        /// </summary>
        /// <returns>True if XInput is available, else false.</returns>
        bool IsXInputAvailable();

        /// <summary>
        /// Initializes gamepads with application settings.
        /// </summary>
        /// <param name="gamepadSettings">Application settings.</param>
        void ConfigureGamepads(GamepadSettings gamepadSettings);

        /// <summary>
        /// Retrieves number of gamepads that are configured and managed.
        /// </summary>
        int GetNumberOfConfiguredGamepads();

        /// <summary>
        /// Unplugs all XInput gamepads previously plugged in the Server.
        /// </summary>
        void UnPlugForceAllXInputDevices();
    }
}
