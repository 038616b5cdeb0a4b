using System.Net.Sockets;

namespace DroidJoyServer.Connection.StateObjects
{
	/// <summary>
	/// Per-connection state passed through the async TCP receive calls.
	/// </summary>
	public class TcpStateObject
	{
        // Size of receive buffer.
        public const int bufferLength = 1020;

        // Client socket.
        public Socket remoteSocket;
        // Remote IP
        public string remoteIp;

        // Receive buffer.
        public byte[] buffer = new byte[bufferLength];
        // Bytes of a command cut off at the end of the last read, kept at the buffer's start.
        public int partialCommandLength;
	}
}
