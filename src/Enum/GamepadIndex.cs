namespace DroidJoyServer.Enum
{
    /// <summary>
    /// The 1-based index of a gamepad tab.
    /// </summary>
    public enum GamepadIndex
    {
        FIRST = 1
    }
}
