/*
 * Pairs a socket with a fixed 1020-byte receive buffer for UDP reads.
 */
using System.Net.Sockets;

namespace DroidJoyServer.Connection.StateObjects
{
    public class UdpStateObject
    {
        public const int bufferLength = 1020;

        public byte[] buffer = new byte[bufferLength];

        public Socket remoteSocket;
    }
}
