/*
 * Drives the running server end to end over TCP, UDP, the Bluetooth listener's port and a
 * broadcast, then reads back the state of the virtual devices to see what each command did. Tests
 * that change the gamepad configuration or the bus flag restore them in a finally block. Tests
 * that open sessions end them with a 'd' command, by closing the connection or through the session
 * manager, and then wait for that end, so the fixture's one plugged-in gamepad is free for the
 * next test. The broadcast test shells out to the ip tool and python3 to build a network
 * namespace.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DroidJoyServer.Enum;
using DroidJoyServer.Event;
using DroidJoyServer.Setting;
using DroidJoyServer.Util;
using vGenInterfaceWrap;
using Xunit;
using static DroidJoyServer.Tests.ServerFixture;

namespace DroidJoyServer.Tests
{
    /// <summary>
    /// The server's jobs, through the running server. Each test's clients use loopback addresses
    /// of their own, so that a session left by one test can't meet another's.
    /// </summary>
    [Collection("Server")]
    public class ServerJobTests
    {
        /// <summary>
        /// The largest raw stick value sent; it maps to 100 percent, and 0 maps to 0 percent.
        /// </summary>
        private const int StickMax = 32767;
        private readonly ServerFixture _server;

        public ServerJobTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A button the device has never been told about counts as released.
        /// </summary>
        private static bool Pressed(VirtualDevice device, uint button)
        {
            bool pressed;
            return device.Buttons.TryGetValue(button, out pressed) && pressed;
        }

        /// <summary>
        /// NaN marks an axis that was never set; because NaN equals no number, a wait for a value
        /// can't pass before the value is actually written.
        /// </summary>
        private static float Axis(VirtualDevice device, uint axis)
        {
            float value;
            return device.Axes.TryGetValue(axis, out value) ? value : float.NaN;
        }

        [Fact]
        public void TcpClientPressesMappedButtonsAndPovThenDisconnects()
        {
            // Two gamepads of the same mapping: should the server read the address of the client
            // that drops before it drops, that client holds one of them until its session ends.
            var mapping = _server.GamepadSettings.GamepadStates[0].Mapping;
            // Gamepads 1 and 2 are plugged in, both with the fixture's mapping, in which phone
            // button 3 becomes gamepad button 4.
            var settings = new GamepadSettings { GamepadStates = _server.GamepadSettings.GamepadStates.ConvertAll(s => new GamepadState
            {
                Index = s.Index, Type = s.Type, PluggedIn = s.Index <= 2, Mapping = mapping
            }) };
            _server.GamepadManager.ConfigureGamepads(settings);
            try
            {
                // A client that drops at once must not stop the server taking the next.
                using (var dropped = _server.ConnectTcp("127.0.0.10"))
                {
                    // Lingering on with a zero timeout makes Dispose reset the connection instead
                    // of closing it gracefully, so this client drops abruptly.
                    dropped.LingerState = new LingerOption(true, 0);
                }

                using (var client = _server.ConnectTcp("127.0.0.11"))
                {
                    var session = _server.WaitForSession("127.0.0.11");
                    // The end of a session resets every gamepad: that of the dropped client must
                    // come first.
                    _server.WaitForEndOfAnySession("127.0.0.10");
                    // The device is looked up by the type and id of the gamepad that this session
                    // was given.
                    var device = Device(session.GamepadModel);
                    Assert.Equal(DevType.vXbox, session.GamepadModel.GamepadType);

                    // Cut after byte 6, the press of phone button 3 arrives in two reads, so the
                    // server must keep the first 6 bytes until the other 7 come; through the
                    // mapping the press shows as button 4.
                    SendInTwoReads(client, 6, Command('b', 3));
                    WaitFor(() => Pressed(device, 4), "mapped button 4 pressed");
                    // 'f' releases a button by the same phone number 3 that 'b' pressed.
                    Send(client, Command('f', 3));
                    WaitFor(() => !Pressed(device, 4), "mapped button 4 released");
                    // 'p' with code 1 sets the POV to 25, a quarter turn.
                    Send(client, Command('p', 1));
                    WaitFor(() => device.Pov == 25f, "POV right");
                    // 'o' carries no values and centres the POV.
                    Send(client, Command('o'));
                    WaitFor(() => device.Pov == PovDirectionsUtils.NEUTRAL, "POV centred");

                    // 'd' asks the server to end the session; waiting for that end frees the
                    // gamepad for the next test.
                    Send(client, Command('d'));
                    _server.WaitForSessionEnd(session);
                }
            }
            finally
            {
                _server.GamepadManager.ConfigureGamepads(_server.GamepadSettings);
            }
        }

        [Fact]
        public void UdpSticksMoveTheGamepadOfTheSenderOnly()
        {
            // Datagrams go to the same port that the TCP clients connect to.
            var serverEndPoint = new IPEndPoint(IPAddress.Loopback, _server.Port);
            using (var client = _server.ConnectTcp("127.0.0.12"))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.12"), 0)))
            using (var stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.13"), 0)))
            {
                var session = _server.WaitForSession("127.0.0.12");
                var device = Device(session.GamepadModel);
                Action<byte[]> send = command => udp.Send(command, command.Length, serverEndPoint);

                // vXbox's Y points up, the phone's down: Y is turned over.
                send(Command('l', StickMax, 0));
                // Raw (32767, 0) gives X = 100 and, with Y turned over, 100 - 0 = 100.
                WaitFor(() => Axis(device, AxisValuesUtils.X) == 100f && Axis(device, AxisValuesUtils.Y) == 100f, "left stick");
                send(Command('r', 0, StickMax));
                // Raw (0, 32767) gives RX = 0 and RY = 100 - 100 = 0.
                WaitFor(() => Axis(device, AxisValuesUtils.RX) == 0f && Axis(device, AxisValuesUtils.RY) == 0f, "right stick");
                // 'g' and 'h' carry no values and centre the left and right sticks at 50.
                send(Command('g'));
                send(Command('h'));
                WaitFor(() => Axis(device, AxisValuesUtils.X) == 50f && Axis(device, AxisValuesUtils.Y) == 50f
                              && Axis(device, AxisValuesUtils.RX) == 50f && Axis(device, AxisValuesUtils.RY) == 50f, "centred sticks");

                // Full deflection from an address with no session; the left stick must stay
                // centred.
                var strangerCommand = Command('l', StickMax, StickMax);
                stranger.Send(strangerCommand, strangerCommand.Length, serverEndPoint);
                // Datagrams are handled one after the other: once this one is applied, the
                // stranger's was handled too.
                send(Command('r', StickMax, StickMax));
                // Only once this later datagram has shown up can the left stick be checked.
                WaitFor(() => Axis(device, AxisValuesUtils.RX) == 100f, "right stick after the stranger's datagram");
                // X and Y still at 50 show that the stranger's datagram did not touch this
                // gamepad.
                Assert.Equal(50f, Axis(device, AxisValuesUtils.X));
                Assert.Equal(50f, Axis(device, AxisValuesUtils.Y));

                // Ending the session over TCP also stops the session's UDP input; waiting for the
                // end frees the gamepad.
                Send(client, Command('d'));
                _server.WaitForSessionEnd(session);
            }
        }

        [Fact]
        public void BluetoothCommandsDriveTheGamepadUntilTheConnectionCloses()
        {
            SessionEventArgs session;
            VirtualDevice device;
            // The Bluetooth listener takes plain TCP on the port the fixture set through its
            // environment variable, so a loopback client plays the phone.
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Connect(IPAddress.Loopback, _server.BluetoothPort);
                var local = (IPEndPoint) client.Client.LocalEndPoint;
                // The address is 7F:00:00:01 followed by the high and low bytes of the client's
                // port in hex; port 50000 (0xC350) would give 7F:00:00:01:C3:50.
                session = _server.WaitForSession(string.Format("7F:00:00:01:{0:X2}:{1:X2}", local.Port >> 8, local.Port & 0xFF));
                device = Device(session.GamepadModel);

                // Mapped button 11 is the left trigger of an XInput pad: its Z axis.
                SendInTwoReads(client, 20, Command('b', 3), Command('b', 11), Command('l', StickMax, 0));
                // Through the mapping, phone button 3 presses gamepad button 4 and phone button 11
                // sets the Z axis fully.
                WaitFor(() => Pressed(device, 4) && Axis(device, AxisValuesUtils.Z) == 100f, "button and trigger");
                WaitFor(() => Axis(device, AxisValuesUtils.X) == 100f && Axis(device, AxisValuesUtils.Y) == 100f, "left stick");
                // Releasing phone button 11 brings the trigger axis back to 0.
                Send(client, Command('f', 11));
                WaitFor(() => Axis(device, AxisValuesUtils.Z) == 0f, "trigger released");
            }

            // Closing the connection, with no 'd' command sent, must end the session by itself.
            _server.WaitForSessionEnd(session);
        }

        [Fact]
        public void BroadcastIsAnsweredAtTheConnectionPortOfTheSender()
        {
            // On one host the server holds the connection port, so the phone is a network namespace.
            var id = Process.GetCurrentProcess().Id;
            // The process id makes the namespace and link names unique to this run.
            string ns = "djtest" + id, host = "djh" + id, phone = "djn" + id;
            // Inside the namespace the script binds the server's connection port, sends a 2-byte
            // payload to the broadcast port and prints the length of the first reply; it fails if
            // no reply comes within 5 seconds.
            var script = "import socket\n" +
                         "s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)\n" +
                         "s.bind(('10.213.0.2', " + _server.Port + "))\n" +
                         "s.settimeout(5)\n" +
                         "s.sendto(b'27', ('10.213.0.1', " + _server.BroadcastPort + "))\n" +
                         "print(len(s.recvfrom(1024)[0]))\n";
            try
            {
                Shell("ip netns add " + ns);
                Shell("ip link add " + host + " type veth peer name " + phone);
                Shell("ip link set " + phone + " netns " + ns);
                Shell("ip addr add 10.213.0.1/30 dev " + host + " && ip link set " + host + " up");
                Shell("ip netns exec " + ns + " sh -c 'ip addr add 10.213.0.2/30 dev " + phone + " && ip link set " + phone + " up'");

                // The reply must arrive at the connection port on the phone's address, where the
                // script listens, and be 256 bytes long.
                Assert.Equal("256", Shell("ip netns exec " + ns + " python3 -c \"" + script + "\"").Trim());
            }
            finally
            {
                // With check off, a failure during cleanup can't replace the assertion that failed
                // in the try block.
                Shell("ip netns del " + ns, false);
            }
        }

        private static string Shell(string command, bool check = true)
        {
            // Each single quote in the command becomes '\'' and the whole command is wrapped in
            // single quotes before it goes to sh -c.
            var process = Process.Start(new ProcessStartInfo("sh", "-c '" + command.Replace("'", "'\\''") + "'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Standard output is returned; standard error is used only in the assertion message.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // With check on, a nonzero exit fails the test and shows the command and its error
            // output.
            Assert.True(!check || process.ExitCode == 0, command + ": " + error);
            return output;
        }

        [Fact]
        public void XInputGamepadsForEachPluggedInStateElseVJoyWithADriverError()
        {
            var changed = 0;
            DriverErrorEventArgs driverError = null;
            EventHandler<EventArgs> onChanged = (sender, e) => changed++;
            EventHandler<DriverErrorEventArgs> onDriverError = (sender, e) => driverError = e;
            var manager = _server.GamepadManager;
            manager.ConfiguredGamepadsChanged += onChanged;
            manager.DriverExceptionMessages += onDriverError;
            try
            {
                var settings = new GamepadSettings { GamepadStates = _server.GamepadSettings.GamepadStates.ConvertAll(s => new GamepadState
                {
                    Index = s.Index, Type = GamepadType.XINPUT, PluggedIn = s.Index % 2 == 1, Mapping = s.Mapping
                }) };
                // All four states are XInput, and only the odd indices 1 and 3 are plugged in.
                manager.ConfigureGamepads(settings);

                // One configuration raises the changed event once, and with the bus present there
                // is no driver error.
                Assert.Equal(1, changed);
                Assert.Null(driverError);
                // Only plugged-in states get gamepads, listed in index order, and each of their
                // devices is owned.
                Assert.Equal(new uint[] { 1, 3 }, manager.XInputGamepads.ConvertAll(g => g.Index));
                Assert.All(manager.XInputGamepads, g => Assert.True(Device(g).Owned));
                Assert.Empty(manager.DInputGamepads);

                // Without the virtual bus, every plugged-in state falls back to a vJoy device, and
                // the first driver error message names the bus.
                vGen.VBusExists = false;
                settings.GamepadStates.ForEach(s => s.PluggedIn = true);
                manager.ConfigureGamepads(settings);

                Assert.Equal(2, changed);
                Assert.Contains("Virtual USB Bus", driverError.ExceptionMessages[0]);
                Assert.Empty(manager.XInputGamepads);
                // All four states come back as DInput gamepads, each a vJoy device that is owned.
                Assert.Equal(new uint[] { 1, 2, 3, 4 }, manager.DInputGamepads.ConvertAll(g => g.Index));
                Assert.All(manager.DInputGamepads, g => Assert.Equal(DevType.vJoy, g.GamepadType));
                Assert.All(manager.DInputGamepads, g => Assert.True(Device(g).Owned));
            }
            finally
            {
                manager.ConfiguredGamepadsChanged -= onChanged;
                manager.DriverExceptionMessages -= onDriverError;
                // The bus flag is global to the process, so it is set back before the fixture's
                // settings are applied again.
                vGen.VBusExists = true;
                manager.ConfigureGamepads(_server.GamepadSettings);
            }
        }

        [Fact]
        public void ListeningStopsWhileAllGamepadsAreTakenAndStartsWhenASessionEnds()
        {
            // The fixture's settings have one plugged-in gamepad, so a single session takes every
            // gamepad.
            Assert.Equal(1, _server.GamepadManager.GetNumberOfConfiguredGamepads());
            using (var first = _server.ConnectTcp("127.0.0.14"))
            {
                var session = _server.WaitForSession("127.0.0.14");
                // With no gamepad left, the server stops listening, so a new connection is refused
                // outright instead of being accepted.
                WaitFor(() => IsRefused("127.0.0.15"), "a further client refused");

                // As kick-out ends it.
                Assert.True(_server.SessionManager.TryToRemoveSession(session.Ip));
                using (var next = _server.ConnectTcp("127.0.0.16"))
                {
                    var nextSession = _server.WaitForSession("127.0.0.16");
                    Send(next, Command('d'));
                    _server.WaitForSessionEnd(nextSession);
                }
            }
        }

        /// <summary>
        /// True only for a refused connection; a connection that opens, or any other socket error,
        /// returns false and the wait goes on.
        /// </summary>
        private bool IsRefused(string localAddress)
        {
            try
            {
                _server.ConnectTcp(localAddress).Close();
                return false;
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode == SocketError.ConnectionRefused;
            }
        }
    }
}
