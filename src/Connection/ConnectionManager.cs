/*
 * Runs the server's network side. A background thread answers discovery broadcasts, a UDP socket
 * passes datagrams to the UDP handler, and TCP and Bluetooth listeners accept clients. Each
 * accepted client is registered with SessionManager under its IP or MAC string, and its reads go
 * to the matching handler. Listeners stay open only while there are fewer sessions than configured
 * gamepads. Accept callbacks close them when that count is reached, and session removal or a
 * change in configured gamepads reopens them through ChangeConnectionListenerState. StartServer
 * brings everything up once; after that, only the connection listeners are switched on and off.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DroidJoyServer.Connection.Handler;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.State;
using DroidJoyServer.Connection.Wrapper;
using DroidJoyServer.Event;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Message;
using DroidJoyServer.Util;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using NLog;

namespace DroidJoyServer.Connection
{
    internal class ConnectionManager : IConnectionManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static ConnectionManager _instance;

        /// <summary>
        /// Size of the buffer for each discovery datagram; only its first two bytes are read.
        /// </summary>
        private const int MaxUdpDatagramLength = 65000;
        /// <summary>
        /// A discovery datagram is answered only when its first two ASCII characters parse to this
        /// value.
        /// </summary>
        private const int MagicBroadcastCode = 27;
        /// <summary>
        /// Size of the reply sent to a discovering client; the reply's bytes are all zero.
        /// </summary>
        private const int BroadcastAnswerLength = 256;

        private readonly int _port;
        private readonly int _broadcastPort;
        private readonly IGamepadManager _gamepadManager;
        private readonly SessionManager _sessionManager;
        private readonly TcpHandler _tcpHandler;
        private readonly BluetoothHandler _bluetoothHandler;
        private readonly UdpHandler _udpHandler;
        private Thread _broadcastThread;
        private Socket _tcpServerSocket;
        private BluetoothListener _bluetoothListener;
        private Socket _udpServerSocket;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Becomes false once CloseConnectionListeners has run; ChangeConnectionListenerState
        /// reopens listeners only while it is false.
        /// </summary>
        private volatile bool _canHandleConnections;
        private volatile bool _isBluetoothAvailable;
        /// <summary>
        /// Tells ChangeConnectionListenerState whether to reopen only the listeners or to run the
        /// whole StartServer.
        /// </summary>
        private volatile bool _serverWasStarted;
        /// <summary>
        /// Filled by SetLocalAddresses, and stays null if the lookup fails.
        /// </summary>
        private volatile string _currentLocalIpAddress;
        private volatile string _currentLocalBluetoothMacAddress;

        public EventHandler OnStateChangeEventHandler { get; set; }

        private ConnectionManager(IGamepadManager gamepadManager, int port, int broadcastPort)
        {
            _port = port;
            _broadcastPort = broadcastPort;
            _gamepadManager = gamepadManager;
            _sessionManager = SessionManager.GetInstance(gamepadManager);
            _tcpHandler = TcpHandler.GetInstance();
            _udpHandler = UdpHandler.GetInstance();
            _bluetoothHandler = BluetoothHandler.GetInstance();

            InitEvents();
            _canHandleConnections = true;
            _isBluetoothAvailable = false;
            _serverWasStarted = false;
        }

        /// <summary>
        /// The arguments take effect only on the first call; every later call returns that same
        /// instance and ignores them.
        /// </summary>
        public static ConnectionManager GetInstance(IGamepadManager gamepadManager, int port, int broadcastPort)
        {
            return _instance ?? (_instance = new ConnectionManager(gamepadManager, port, broadcastPort));
        }

        /// <summary>
        /// The UDP side and the listeners start before the addresses are read, so subscribers to
        /// the state change already see the addresses and the Bluetooth flag. Always returns true,
        /// because each step logs or swallows its own failures. The nested locks in the helpers
        /// re-enter the same monitor on this thread.
        /// </summary>
        public bool StartServer()
        {
            lock (_lockObject)
            {
                StartUdpListeners();
                StartConnectionListeners();
                SetLocalAddresses();
                _serverWasStarted = true;
                OnStateChangeEventHandler?.Invoke(this, new EventArgs());

                return true;
            }
        }

        public bool IsBluetoothAvailable()
        {
            return _isBluetoothAvailable;
        }

        public string GetLocalIpAddress()
        {
            return _currentLocalIpAddress;
        }

        public string GetLocalBluetoothMacAddress()
        {
            return _currentLocalBluetoothMacAddress;
        }

        //Events
        private void SessionManager_RemoveSession(object sender, SessionEventArgs e)
        {
            ChangeConnectionListenerState();
        }

        private void GamepadManager_ConfiguredGamepadsChanged(object sender, EventArgs e)
        {
            ChangeConnectionListenerState();
        }

        //Networking
        private void StartUdpListeners()
        {
            lock (_lockObject)
            {
                // A background thread, so the endless receive loop does not keep the process
                // alive.
                _broadcastThread = new Thread(BroadcastReceiver) {IsBackground = true};
                _broadcastThread.Start();

                StartUdpListener();
            }
        }

        private void StartConnectionListeners()
        {
            lock (_lockObject)
            {
                StartTcpListener();
                StartBluetoothListener();
                // Set after both start attempts, even if either of them failed and only logged its
                // error.
                _canHandleConnections = true;
            }
        }

        private void CloseConnectionListeners()
        {
            lock (_lockObject)
            {
                _bluetoothListener?.Stop();
                _tcpServerSocket?.Close();
                // Closing the server socket ends the pending BeginAccept; AcceptTcpCallback then
                // gets ObjectDisposedException and stops quietly.
                _canHandleConnections = false;
            }
        }

        /// <summary>
        /// Called on session removal and on gamepad configuration changes. Example with 2
        /// configured gamepads: listeners closed and 1 session gives a reopen, or a full
        /// StartServer if the server never started; 2 sessions closes the listeners. With more
        /// sessions than configured gamepads, neither branch runs.
        /// </summary>
        private void ChangeConnectionListenerState()
        {
            if (!_canHandleConnections && _sessionManager.CountSessions() < _gamepadManager.GetNumberOfConfiguredGamepads())
            {
                if (_serverWasStarted)
                {
                    StartConnectionListeners();
                }
                else
                {
                    StartServer();
                }
            }
            else if(_sessionManager.CountSessions().Equals(_gamepadManager.GetNumberOfConfiguredGamepads()))
            {
                CloseConnectionListeners();
            }
        }

        private void StartUdpListener()
        {
            try
            {
                // A dual-mode IPv6 socket with IPv6Only turned off, so IPv4 and IPv6 clients reach
                // the same socket on _port.
                var localEndPoint = new IPEndPoint(IPAddress.Any, _port);
                _udpServerSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                _udpServerSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                _udpServerSocket.Bind(localEndPoint);

                EndPoint remote = new IPEndPoint(IPAddress.IPv6Any, 0);
                var state = new UdpState { RemoteSocket = _udpServerSocket };
                // One receive is posted here; the state carries the socket and buffer to
                // UdpHandler.ReceiveCallback.
                _udpServerSocket.BeginReceiveFrom(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ref remote, _udpHandler.ReceiveCallback, state);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void StartTcpListener()
        {
            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, _port);
                _tcpServerSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                _tcpServerSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                // ReuseAddress lets the listener bind _port again when
                // ChangeConnectionListenerState reopens it after a close.
                _tcpServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _tcpServerSocket.NoDelay = true;
                _tcpServerSocket.Bind(localEndPoint);
                // The backlog of pending connections equals the maximum number of gamepads.
                _tcpServerSocket.Listen(AppUtil.GetMaxNumberOfGamepads());
                // Only one accept is pending at a time; AcceptTcpCallback posts the next one.
                _tcpServerSocket.BeginAccept(AcceptTcpCallback, _tcpServerSocket);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void StartBluetoothListener()
        {
            try
            {
                // The fixed service id that the listener advertises.
                var gid = new Guid("f481f7fd-ed0c-4ec9-8cb0-0d5ff64ea7df");
                _bluetoothListener = new BluetoothListener(gid) {ServiceName = "DroidJoy"};
                _bluetoothListener.Start();
                _bluetoothListener.BeginAcceptBluetoothClient(AcceptBluetoothCallback, _bluetoothListener);
                // Reached only if Start and the first accept both succeeded; any exception leaves
                // the flag unchanged and is swallowed without logging.
                _isBluetoothAvailable = true;
            }
            catch (Exception)
            {
            }
        }

        private void SetLocalAddresses()
        {
            try
            {
                // Each lookup has its own try, so a missing Bluetooth radio or stack does not stop
                // the IP lookup.
                var radio = BluetoothRadio.PrimaryRadio;
                if (radio != null)
                {
                    _currentLocalBluetoothMacAddress = radio.LocalAddress.ToString("C");
                }
            }
            catch (Exception)
            {
            }

            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Connecting a UDP socket sends no packet; it only makes the OS choose a
                    // route. LocalEndPoint then holds the address of the interface used to reach
                    // the lookup host.
                    socket.Connect(Properties.Settings.Default.LocalAddressLookupHost, 33154);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                
                    if (endPoint != null)
                    {
                        _currentLocalIpAddress = (endPoint.Address).ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void BroadcastReceiver()
        {
            try
            {
                // Closed also when Bind or ReceiveFrom throws, e.g. with the port in use.
                using (var broadcastSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Listens for IPv4 datagrams on the separate broadcast port, not on _port.
                    var localEndPoint = new IPEndPoint(IPAddress.Any, _broadcastPort);
                    broadcastSocket.Bind(localEndPoint);

                    while (true)
                    {
                        EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                        var buffer = new byte[MaxUdpDatagramLength];
                        broadcastSocket.ReceiveFrom(buffer, ref remoteEndPoint);
                        int broadcastCode;
                        // TryParse yields 0 when the first two bytes are not digits, so such a
                        // datagram is ignored. For example, "27..." parses to 27 and is answered.
                        // A one-byte datagram leaves a zero byte in the second place, so it fails
                        // to parse.
                        int.TryParse(Encoding.ASCII.GetString(buffer, 0, 2), out broadcastCode);

                        if (broadcastCode == MagicBroadcastCode)
                        {
                            // The reply is sent three times, 50 ms apart, to the sender's address.
                            for (var i = 0; i < 3; i++)
                            {
                                var ipAddress = ((IPEndPoint) remoteEndPoint).Address;
                                AnswerBroadcastCall(ipAddress);
                                Thread.Sleep(50);
                            }
                        }

                        // After each datagram, answered or not, the loop waits 1.5 s; datagrams
                        // that arrive meanwhile wait in the socket's receive buffer.
                        Thread.Sleep(1500);
                    }
                }
                // ReSharper disable once FunctionNeverReturns
            }
            catch (ThreadAbortException)
            {
                //no logging needed here
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void AnswerBroadcastCall(IPAddress remoteIpAddress)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // The reply goes to _port on the sender, not to the port the datagram came
                    // from.
                    var remoteEndPoint = new IPEndPoint(remoteIpAddress, _port);
                    var buffer = new byte[BroadcastAnswerLength];
                    socket.SendTo(buffer, remoteEndPoint);
                    socket.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        private void AcceptTcpCallback(IAsyncResult result)
        {
            try
            {
                // AsyncState is the listening socket that was passed to BeginAccept.
                var remoteSocket = ((Socket) result.AsyncState).EndAccept(result);
                remoteSocket.NoDelay = true;
                var tcpState = new TcpState
                {
                    RemoteSocket = remoteSocket
                };
                // The remote IP string is the session key, so TryToAddSession refuses a second
                // connection from the same address.
                tcpState.RemoteIp = ((IPEndPoint)tcpState.RemoteSocket.RemoteEndPoint).Address.ToString();

                // Reads start only for an added session; TcpHandler.ReceiveCallback gets the state
                // holding the socket, the IP and the buffer.
                if (_sessionManager.TryToAddSession(tcpState.RemoteIp, new TcpSocketWrapper(remoteSocket)))
                {
                    tcpState.RemoteSocket.BeginReceive(tcpState.Buffer, 0, tcpState.Buffer.Length, SocketFlags.None, _tcpHandler.ReceiveCallback, tcpState);
                }
                else
                {
                    remoteSocket.Close();
                    MessageManager.GetInstance().DisplayBaloonTipInfo("Failure", "Connection attempt unsuccessful!\nBe sure you are not already connected!");
                }

                // One accept stays pending until sessions reach the configured gamepad count; then
                // the listeners close until a session ends or the configuration changes.
                if (_sessionManager.CountSessions() < _gamepadManager.GetNumberOfConfiguredGamepads())
                {
                    _tcpServerSocket.BeginAccept(AcceptTcpCallback, _tcpServerSocket);
                }
                else
                {
                    CloseConnectionListeners();
                }
            }
            catch (ObjectDisposedException)
            {
                //its ok here!
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // A client that fails during its setup, e.g. one that dropped at once, must not
                // end accepting for the others.
                _tcpServerSocket.BeginAccept(AcceptTcpCallback, _tcpServerSocket);
            }
        }

        private void AcceptBluetoothCallback(IAsyncResult result)
        {
            try
            {
                var remoteBluetoothClient = ((BluetoothListener) result.AsyncState).EndAcceptBluetoothClient(result);
                var bluetoothState = new BluetoothState
                {
                    RemoteSocket = remoteBluetoothClient
                };

                // The session key is the remote address bytes in two-digit hex, joined by colons;
                // for example, bytes 0A, 1B, 2C give "0A:1B:2C".
                bluetoothState.MacAddress = string.Join(":", remoteBluetoothClient.RemoteEndPoint.Address.ToByteArray().Select(b => b.ToString("X2")));

                if (_sessionManager.TryToAddSession(bluetoothState.MacAddress, new BluetoothClientWrapper(remoteBluetoothClient)))
                {
                    // Stream reads go to BluetoothHandler.ReceiveCallback, with the state holding
                    // the client, the MAC and the buffer.
                    bluetoothState.RemoteSocket.GetStream().BeginRead(bluetoothState.Buffer, 0, bluetoothState.Buffer.Length, ar => _bluetoothHandler.ReceiveCallback(ar), bluetoothState);
                }
                else
                {
                    remoteBluetoothClient.Close();
                    MessageManager.GetInstance().DisplayBaloonTipInfo("Failure", "Connection attempt unsuccessful!\nBe sure you are not already connected!");
                }

                // The same count rule as for TCP decides whether another Bluetooth accept is
                // posted.
                if (_sessionManager.CountSessions() < _gamepadManager.GetNumberOfConfiguredGamepads())
                {
                    _bluetoothListener.BeginAcceptBluetoothClient(AcceptBluetoothCallback, _bluetoothListener);
                }
                else
                {
                    CloseConnectionListeners();
                }
            }
            catch (ArgumentException)
            {
                //its ok here!
            }
            catch (ObjectDisposedException)
            {
                //its ok here!
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Any other failure is logged, and accepting continues for later clients.
                _bluetoothListener.BeginAcceptBluetoothClient(AcceptBluetoothCallback, _bluetoothListener);
            }
        }

        private void InitEvents()
        {
            // These subscriptions are what make ChangeConnectionListenerState run after start;
            // they last as long as the singleton.
            _gamepadManager.ConfiguredGamepadsChanged += GamepadManager_ConfiguredGamepadsChanged;
            _sessionManager.RemoveSession += SessionManager_RemoveSession;
        }
    }
}
