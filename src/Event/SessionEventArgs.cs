using System;
using DroidJoyServer.Gamepad.Model;

namespace DroidJoyServer.Event
{
    /// <summary>
    /// Carries the gamepad and the client address of a session that was added or removed.
    /// </summary>
    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(GamepadModel gamepadModel, string ip)
        {
            GamepadModel = gamepadModel;
            Ip = ip;
        }

        public GamepadModel GamepadModel { get; private set; }
        public string Ip { get; private set; }
    }
}
