/*
 * Lets a session close its TCP socket through IConnectionWrapper. Close shuts down both directions
 * before closing and disposing. It returns false if any step threw, after a second close attempt.
 */
using System.Net.Sockets;

namespace DroidJoyServer.Connection.Wrapper
{
    internal class TcpSocketWrapper : IConnectionWrapper
    {
        private readonly Socket RemoteSocket;

        public TcpSocketWrapper(Socket remoteSocket)
        {
            RemoteSocket = remoteSocket;
        }

        public bool Close()
        {
            try
            {
                RemoteSocket.Shutdown(SocketShutdown.Both);
                RemoteSocket.Close();
                RemoteSocket.Dispose();

                return true;
            }
            catch
            {
                // Shutdown throws on a connection the peer already reset; the handle is still
                // released.
                RemoteSocket.Close();
                return false;
            }
        }
    }
}
