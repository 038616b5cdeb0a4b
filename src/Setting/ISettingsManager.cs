namespace DroidJoyServer.Setting
{
    /// <summary>
    /// Persists and returns the gamepad settings that ConfigureGamepads consumes; a false save
    /// result means the settings were not stored.
    /// </summary>
    public interface ISettingsManager
    {
        /// <summary>
        /// This method save current server settings passed in parameter.
        /// </summary>
        /// <param name="gamepadSettings">requested ServerSettings.</param>
        /// <returns>True if configuration is sucessfully saved.</returns>
        bool SaveGamepadSettings(GamepadSettings gamepadSettings);

        /// <summary>
        /// Retrieves current gamepad settings.
        /// </summary>
        /// <returns>Current gamepad settings.</returns>
        GamepadSettings GetCurrentGamepadSettings();
    }
}
