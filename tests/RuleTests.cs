/*
 * Checks the rules that the handlers and the session manager keep. The first class calls the
 * helpers directly: how a read is cut into 13-byte commands, and how POV codes and stick values
 * become percentages. The second class works through the fixture's shared singleton managers and
 * checks how addresses get gamepads and when a session ends. Its tests put the fixture's gamepads
 * back, or wait for their sessions to end, so the next test finds the single plugged-in gamepad
 * free.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DroidJoyServer.Connection.Wrapper;
using DroidJoyServer.Setting;
using DroidJoyServer.Util;
using vGenInterfaceWrap;
using Xunit;
using static DroidJoyServer.Tests.ServerFixture;

namespace DroidJoyServer.Tests
{
    /// <summary>
    /// The rules that the handlers rest on: commands, POV and axis values.
    /// </summary>
    public class CommandRuleTests
    {
        [Fact]
        public void AReadIsCutIntoWholeCommandsAndAPartialOneAtTheEndIsDropped()
        {
            // Two whole 13-byte commands followed by the first 5 bytes of a third: 13 + 13 + 5 =
            // 31 bytes.
            var read = Command('b', 3).Concat(Command('l', 7, 9)).Concat(Command('f', 3).Take(5)).ToArray();

            // The length passed in bounds the cut, not the array: of 31 bytes only the first 26
            // form commands, and the 5 trailing bytes are not returned.
            var commands = CommandUtil.SplitToCommands(read, read.Length).ToList();

            Assert.Equal(2, commands.Count);
            Assert.Equal(Command('b', 3), commands[0]);
            Assert.Equal(Command('l', 7, 9), commands[1]);
            // With a length of 12, one byte short of a command, nothing comes back at all.
            Assert.Empty(CommandUtil.SplitToCommands(read, 12));
        }

        [Fact]
        public void PovCodesAreSharesOfAFullTurnAndAnUnknownCodeIsCentred()
        {
            // Codes 0 to 3 are quarter steps of a full turn (0, 25, 50, 75), and codes 4 to 7 are
            // the diagonals halfway between them, so code 5 gives 37.5.
            Assert.Equal(new[] { 0f, 25f, 50f, 75f, 12.5f, 37.5f, 62.5f, 87.5f },
                         Enumerable.Range(0, 8).Select(PovDirectionsUtils.GetPovDirection));
            // Codes outside 0 to 7, on either side, give the centred value instead of failing.
            Assert.Equal(PovDirectionsUtils.NEUTRAL, PovDirectionsUtils.GetPovDirection(8));
            Assert.Equal(PovDirectionsUtils.NEUTRAL, PovDirectionsUtils.GetPovDirection(-1));
        }

        [Fact]
        public void StickValuesArePercentagesAndYIsTurnedOverOnlyOnVXbox()
        {
            // The value is a share of the maximum in percent: 50 of 100 gives 50, and 32767 of
            // 32767 gives 100.
            Assert.Equal(0f, AppUtil.ConvertXAxisData(0, 32767));
            Assert.Equal(50f, AppUtil.ConvertXAxisData(50, 100));
            Assert.Equal(100f, AppUtil.ConvertXAxisData(32767, 32767));
            // Only vXbox mirrors Y: 25 of 100 becomes 75 there, while vJoy keeps 25.
            Assert.Equal(75f, AppUtil.ConvertYAxisData(25, 100, DevType.vXbox));
            Assert.Equal(25f, AppUtil.ConvertYAxisData(25, 100, DevType.vJoy));
        }
    }

    /// <summary>
    /// The rules of sessions that the server rests on.
    /// </summary>
    [Collection("Server")]
    public class SessionRuleTests
    {
        private readonly ServerFixture _server;

        public SessionRuleTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Sessions need only a connection that can close, so this one just reports success.
        /// </summary>
        private class Connection : IConnectionWrapper
        {
            public bool Close()
            {
                return true;
            }
        }

        [Fact]
        public void EachAddressGetsTheFirstFreeGamepadAndOnlyOne()
        {
            // Copies of the fixture's states with only gamepads 1 and 2 plugged in, so exactly two
            // sessions fit and the fixture's own state objects stay unchanged.
            var settings = new GamepadSettings { GamepadStates = _server.GamepadSettings.GamepadStates.ConvertAll(s => new GamepadState
            {
                Index = s.Index, Type = s.Type, PluggedIn = s.Index <= 2, Mapping = s.Mapping
            }) };
            var sessions = _server.SessionManager;
            try
            {
                _server.GamepadManager.ConfigureGamepads(settings);

                Assert.True(sessions.TryToAddSession("first", new Connection()));
                // A second session for the same address is refused even while gamepad 2 is still
                // free.
                Assert.False(sessions.TryToAddSession("first", new Connection()));
                Assert.True(sessions.TryToAddSession("second", new Connection()));
                // Both plugged-in gamepads are taken, so a third address is refused.
                Assert.False(sessions.TryToAddSession("third", new Connection()));
                Assert.Equal(1u, sessions.TryToGetGamepadModel("first").Index);
                Assert.Equal(2u, sessions.TryToGetGamepadModel("second").Index);

                Assert.True(sessions.TryToRemoveSession("first"));
                // Removing the first session frees gamepad 1, and the newcomer gets that lowest
                // free index.
                Assert.True(sessions.TryToAddSession("third", new Connection()));
                Assert.Equal(1u, sessions.TryToGetGamepadModel("third").Index);
            }
            finally
            {
                // The managers are shared with every other test, so sessions and gamepads are
                // reset even when an assertion fails.
                sessions.TryToRemoveAllSessions();
                _server.GamepadManager.ConfigureGamepads(_server.GamepadSettings);
            }
        }

        [Fact]
        public void ADatagramShorterThanACommandEndsTheSendersSession()
        {
            using (_server.ConnectTcp("127.0.0.17"))
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.17"), 0)))
            {
                var session = _server.WaitForSession("127.0.0.17");

                // Twelve zero bytes, one short of a command, sent to the connection port; that
                // alone must end the session of the sending address.
                udp.Send(new byte[12], 12, new IPEndPoint(IPAddress.Loopback, _server.Port));

                _server.WaitForSessionEnd(session);
            }
        }
    }
}
