using System.Net.Sockets;

namespace DroidJoyServer.Connection.State
{
    /// <summary>
    /// One per accepted TCP client; the remote IP keys its session.
    /// </summary>
    internal class TcpState
    {
        public Socket RemoteSocket;
        public string RemoteIp;

        public const int BufferLength = 1020;
        public readonly byte[] Buffer = new byte[BufferLength];
        // The bytes of a command cut off at the end of the last read, kept at the buffer's start.
        public int PartialCommandLength;
    }
}
