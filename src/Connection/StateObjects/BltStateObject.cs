namespace DroidJoyServer.Connection.StateObjects
{
    /// <summary>
    /// Receive state for one Bluetooth client; the buffer is sized by bufferLength.
    /// </summary>
    public class BltStateObject
    {
        public const int bufferLength = 1020;

        public byte[] buffer = new byte[bufferLength];

        public InTheHand.Net.Sockets.BluetoothClient remoteSocket;

        public string macAddress;

        // Bytes of a command cut off at the end of the last read, kept at the buffer's start.
        public int partialCommandLength;
    }
}
