using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using DroidJoyServer.Connection;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Enum;
using DroidJoyServer.Event;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Gamepad.Model;
using DroidJoyServer.Message;
using DroidJoyServer.Setting;
using InTheHand.Net.Sockets;
using vGenInterfaceWrap;
using Xunit;

// The managers are singletons and one server serves the whole run; SettingsManagerTests moves the
// current directory. So no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DroidJoyServer.Tests
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// Starts the server as MainViewModel does, on free ports, with the stand-in drivers: the
    /// settings' one plugged-in gamepad, whose button 3 is mapped to gamepad button 4.
    /// </summary>
    public class ServerFixture
    {
        public readonly int Port = FreePort();
        public readonly int BroadcastPort = FreePort();
        public readonly int BluetoothPort = FreePort();
        public readonly GamepadSettings GamepadSettings;
        public readonly GamepadManager GamepadManager = GamepadManager.GetInstance();
        public readonly SessionManager SessionManager;
        private readonly ConcurrentDictionary<string, SessionEventArgs> _sessions = new ConcurrentDictionary<string, SessionEventArgs>();
        private readonly ConcurrentDictionary<string, SessionEventArgs> _ended = new ConcurrentDictionary<string, SessionEventArgs>();

        public ServerFixture()
        {
            MeetMessageManagerLoadFailure();
            Environment.SetEnvironmentVariable(BluetoothListener.PortVariable, BluetoothPort.ToString());
            Properties.Settings.Default.LocalAddressLookupHost = "127.0.0.1";

            GamepadSettings = SettingsManager.GetInstance().GetCurrentGamepadSettings();
            GamepadSettings.GamepadStates[0].Mapping.Buttons[2].Value = GamepadButtonType.BUTTON_Y;
            GamepadManager.ConfigureGamepads(GamepadSettings);

            SessionManager = SessionManager.GetInstance(GamepadManager);
            SessionManager.AddSession += (sender, e) => _sessions[e.Ip] = e;
            ConnectionManager.GetInstance(GamepadManager, Port, BroadcastPort).StartServer();
            // After the server's own handler, which starts listening again.
            SessionManager.RemoveSession += (sender, e) => _ended[e.Ip] = e;
        }

        /// <summary>
        /// Under Mono nothing of WPF loads. The first method to name MessageManager then fails to
        /// compile as a whole, even where the path taken never reaches it, as the accept callbacks
        /// do; once that failure is met, such methods fail only where they reach it.
        /// </summary>
        private static void MeetMessageManagerLoadFailure()
        {
            try
            {
                NameMessageManager();
            }
            catch (Exception)
            {
                // expected under Mono
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void NameMessageManager()
        {
            MessageManager.GetInstance();
        }

        private static int FreePort()
        {
            using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                udp.Bind(new IPEndPoint(IPAddress.Any, 0));
                return ((IPEndPoint) udp.LocalEndPoint).Port;
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>The session that the server added for an address ending in addressEnd.</summary>
        public SessionEventArgs WaitForSession(string addressEnd)
        {
            SessionEventArgs session = null;
            WaitFor(() => (session = _sessions.Values.FirstOrDefault(s => s.Ip.EndsWith(addressEnd)
                                                                          && SessionManager.TryToGetGamepadModel(s.Ip) != null)) != null,
                    "a session of " + addressEnd);
            _sessions.TryRemove(session.Ip, out session);
            return session;
        }

        public void WaitForSessionEnd(SessionEventArgs session)
        {
            SessionEventArgs ended;
            WaitFor(() => _ended.TryRemove(session.Ip, out ended), "the end of the session of " + session.Ip);
        }

        /// <summary>Waits for the end of any session that the server made for addressEnd.</summary>
        public void WaitForEndOfAnySession(string addressEnd)
        {
            foreach (var session in _sessions.Values.Where(s => s.Ip.EndsWith(addressEnd)).ToList())
            {
                WaitForSessionEnd(session);
            }
        }

        public TcpClient ConnectTcp(string localAddress)
        {
            var client = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            client.Connect(IPAddress.Loopback, Port);
            return client;
        }

        public static VirtualDevice Device(GamepadModel model)
        {
            return vGen.Device(model.GamepadType, model.Id);
        }

        /// <summary>A 13-byte command: its letter, then big-endian ints at bytes 1 and 5.</summary>
        public static byte[] Command(char letter, int first = 0, int second = 0)
        {
            var command = new byte[13];
            command[0] = (byte) letter;
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(first)).CopyTo(command, 1);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(second)).CopyTo(command, 5);
            return command;
        }

        public static void Send(TcpClient client, params byte[][] commands)
        {
            var bytes = commands.SelectMany(c => c).ToArray();
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>Sends the commands cut after byte cut, so that they arrive in two reads.</summary>
        public static void SendInTwoReads(TcpClient client, int cut, params byte[][] commands)
        {
            var bytes = commands.SelectMany(c => c).ToArray();
            client.NoDelay = true;
            client.GetStream().Write(bytes, 0, cut);
            Thread.Sleep(200);
            client.GetStream().Write(bytes, cut, bytes.Length - cut);
        }
    }
}
