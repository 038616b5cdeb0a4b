using InTheHand.Net.Sockets;

namespace DroidJoyServer.Connection.State
{
    /// <summary>
    /// One per accepted Bluetooth client; the MAC address keys its session.
    /// </summary>
    internal class BluetoothState
    {
        public BluetoothClient RemoteSocket;
        public string MacAddress;

        public const int BufferLength = 2040;
        public readonly byte[] Buffer = new byte[BufferLength];
        // The bytes of a command cut off at the end of the last read, kept at the buffer's start.
        public int PartialCommandLength;
    }
}
