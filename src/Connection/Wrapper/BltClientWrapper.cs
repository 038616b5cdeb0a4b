/*
 * Wraps a Bluetooth client so a session can close it; Close catches any exception and returns
 * false in its place.
 */
using InTheHand.Net.Sockets;

namespace DroidJoyServer.Connection.Wrapper
{
	public class BltClientWrapper: IConnectionWrapper
	{
		private readonly BluetoothClient RemoteSocket;
		
		
		public BltClientWrapper(BluetoothClient remoteSocket)
		{
			RemoteSocket = remoteSocket;
		}
		
		public bool Close()
		{
			try
			{
				RemoteSocket.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
