// Stand-in for 32feet.NET (InTheHand.Net), the Bluetooth library: no registry serves it and no
// radio is here. It carries the RFCOMM stream over a loopback TCP port that the environment
// variable BLUETOOTH_STANDIN_PORT names; without it, Start fails as on a PC with no radio. On a
// Windows PC with Bluetooth, the real library goes in its place.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly byte[] _bytes;

        public BluetoothAddress(byte[] bytes)
        {
            _bytes = bytes;
        }

        public byte[] ToByteArray()
        {
            return (byte[]) _bytes.Clone();
        }

        /// <summary>"C" separates the bytes with colons; any other format joins them.</summary>
        public string ToString(string format)
        {
            return string.Join(format == "C" ? ":" : string.Empty, _bytes.Select(b => b.ToString("X2")));
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        /// <summary>No radio is here.</summary>
        public static BluetoothRadio PrimaryRadio
        {
            get { return null; }
        }

        public BluetoothAddress LocalAddress { get; private set; }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothListener
    {
        public const string PortVariable = "BLUETOOTH_STANDIN_PORT";
        private TcpListener _listener;

        /// <summary>The service's id has no use on loopback.</summary>
        public BluetoothListener(Guid service)
        {
        }

        public string ServiceName { get; set; }

        public void Start()
        {
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out port))
            {
                throw new PlatformNotSupportedException("No supported Bluetooth protocol stack found.");
            }

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
        }

        public IAsyncResult BeginAcceptBluetoothClient(AsyncCallback callback, object state)
        {
            return _listener.BeginAcceptTcpClient(callback, state);
        }

        public BluetoothClient EndAcceptBluetoothClient(IAsyncResult asyncResult)
        {
            return new BluetoothClient(_listener.EndAcceptTcpClient(asyncResult));
        }
    }

    public class BluetoothClient
    {
        private readonly TcpClient _client;

        internal BluetoothClient(TcpClient client)
        {
            _client = client;
            // The loopback address and port stand for the six bytes of the remote device address.
            var remote = (IPEndPoint) client.Client.RemoteEndPoint;
            var bytes = remote.Address.MapToIPv4().GetAddressBytes()
                              .Concat(new[] { (byte) (remote.Port >> 8), (byte) remote.Port }).ToArray();
            RemoteEndPoint = new BluetoothEndPoint(new BluetoothAddress(bytes));
        }

        public BluetoothEndPoint RemoteEndPoint { get; private set; }

        public bool Connected
        {
            get { return _client.Connected; }
        }

        public Stream GetStream()
        {
            return _client.GetStream();
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
