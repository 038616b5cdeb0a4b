/*
 * Pairs a client's connection wrapper with the gamepad model assigned to it; SessionManager keeps
 * one per client address and uses both on removal.
 */
using DroidJoyServer.Connection.Wrapper;
using DroidJoyServer.Gamepad.Model;

namespace DroidJoyServer.Connection.Session.Model
{
    internal class SessionModel
    {
        public SessionModel(IConnectionWrapper conectionWrapper, GamepadModel gamepadModel)
        {
            ConectionWrapper = conectionWrapper;
            GamepadModel = gamepadModel;
        }

        //Properties
        public IConnectionWrapper ConectionWrapper { get; private set; }
        public GamepadModel GamepadModel { get; private set; }
    }
}
