/*
 * Pairs a client connection wrapper with the vJoy device assigned to it; the constructor sets
 * both, and the setters are private.
 */
using DroidJoyServer.VJoyLogic.VJoyContainer;
using DroidJoyServer.Connection.Wrapper;

namespace DroidJoyServer.Connection.Session
{
	public class SessionObject
	{
		public IConnectionWrapper SocketObject { get; private set; }
		public VJoyModel VJoyModel { get; private set; }
		
		public SessionObject(IConnectionWrapper socketObject, VJoyModel vJoyModel)
		{
			SocketObject = socketObject;
			VJoyModel = vJoyModel;
		}
	}
}
