/*
 * Lets a session close its Bluetooth client through IConnectionWrapper. Close returns true when
 * the client closed, and false when closing threw, without passing the exception on.
 */
using InTheHand.Net.Sockets;

namespace DroidJoyServer.Connection.Wrapper
{
    internal class BluetoothClientWrapper : IConnectionWrapper
    {
        private readonly BluetoothClient RemoteSocket;

        public BluetoothClientWrapper(BluetoothClient remoteSocket)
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
