/*
 * Carries the listening socket and a 2040-byte receive buffer into UDP receive callbacks.
 */
using System.Net.Sockets;

namespace DroidJoyServer.Connection.State
{
    internal class UdpState
    {
        public Socket RemoteSocket;

        public const int BufferLength = 2040;
        public readonly byte[] Buffer = new byte[BufferLength];
    }
}
