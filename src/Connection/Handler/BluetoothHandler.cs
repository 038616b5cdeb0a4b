/*
 * Turns Bluetooth reads from a remote client into virtual gamepad input through vGen. Each
 * completed read arrives in ReceiveCallback with a BluetoothState holding the socket, buffer, MAC
 * address and the length of any carried-over partial command. The callback looks up that device's
 * gamepad model through the SessionManager, splits the bytes into commands keyed by their first
 * character, and applies buttons, POV and axes. It then moves any unfinished command to the
 * buffer's start and begins the next read, which calls back into the same method. A zero-byte
 * read, a lost gamepad, a 'd' command or an error removes the session instead.
 */
using System;
using System.IO;
using System.Threading;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Setting;
using DroidJoyServer.Util;
using InTheHand.Net.Sockets;
using NLog;
using vGenInterfaceWrap;
using Convert = System.Convert;

namespace DroidJoyServer.Connection.Handler
{
    /// <summary>
    /// One shared instance, reached through GetInstance; its only public work is the read callback.
    /// </summary>
    public class BluetoothHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily on the first GetInstance call and reused afterwards.
        /// </summary>
        private static BluetoothHandler _instance;
        private readonly SessionManager _sessionManager;

        /// <summary>
        /// Built once, so every callback goes through the same session manager, where sessions are
        /// keyed by the client's MAC address.
        /// </summary>
        private BluetoothHandler()
        {
            _sessionManager = SessionManager.GetInstance(GamepadManager.GetInstance());
        }

        public static BluetoothHandler GetInstance()
        {
            if (_instance == null)
                _instance = new BluetoothHandler();

            return _instance;
        }

        /// <summary>
        /// Must be handed to BeginRead with a BluetoothState as the async state, or the cast below
        /// throws. Each pass that keeps the session alive starts exactly one new read pointing back
        /// here, so reads for one client never overlap.
        /// </summary>
        public void ReceiveCallback(IAsyncResult result)
        {
            var btState = (State.BluetoothState) result.AsyncState;
            var remoteClient = btState.RemoteSocket;
            var readNextMsg = true;

            try
            {
                // Null when no session exists for this MAC, for instance after it was closed; that
                // case falls to the close branch below.
                var gamepadModel = _sessionManager.TryToGetGamepadModel(btState.MacAddress);
                // A disconnected socket counts as a zero-byte read, so it also ends in the close
                // branch.
                var nBytes = remoteClient.Connected ? remoteClient.GetStream().EndRead(result) : 0;

                if (nBytes > 0 && gamepadModel != null)
                {
                    // validate if we haven't lost our gamepad
                    if (!AppUtil.HasValidGamepadState(gamepadModel) &&
                        !AppUtil.TryToReAcquireGamepad(gamepadModel) &&
                        !AppUtil.TryToReAcquireGamepad(gamepadModel))
                    {
                        // The gamepad stayed invalid after two re-acquire attempts; the session is
                        // removed and no further read is started.
                        CloseConnection(btState.MacAddress);
                        return;
                    }

                    // Bytes left from the previous read sit at the buffer start and the new read
                    // landed right after them, so the total is counted from offset 0; for example
                    // 5 carried bytes plus 20 read give 25.
                    nBytes += btState.PartialCommandLength;
                    // Fewer than 13 bytes are not parsed yet; they wait below for the rest of the
                    // command.
                    if (nBytes >= 13)
                    {
                        // Commands are cut from the buffer's start over these nBytes; the trailing
                        // fragment is handled after the loop.
                        var commands = CommandUtil.SplitToCommands(btState.Buffer, nBytes);
                        var gp = gamepadModel.Gamepad;
                        var gamepadType = gamepadModel.GamepadType;
                        var gpHandle = gamepadModel.DeviceHandle;
                        var axisMaxVal = gamepadModel.MaxVal;
                        var buttonMapping = gamepadModel.ButtonMapping;

                        foreach (var command in commands)
                        {
                            // The first byte selects the action; letters not listed are skipped
                            // without error.
                            var tempChar = Convert.ToChar(command[0]);
                            switch (tempChar)
                            {
                                case 'b':
                                {
                                    // Button and POV commands carry their value in the 9 bytes
                                    // after the letter.
                                    var tempVal = new byte[9];
                                    Array.Copy(command, 1, tempVal, 0, tempVal.Length);
                                    var pressedButton1 = CalcByteUtil.ByteArrayToInt(tempVal);

                                    // Button numbers are 1-based and may not exceed the model's
                                    // ButtonNumber; values outside that range are dropped
                                    // silently. In-range numbers are remapped before reaching
                                    // vGen.
                                    if ((pressedButton1 > 0) && (pressedButton1 <= gamepadModel.ButtonNumber))
                                        PressGamepadButton(gp, gpHandle, gamepadType,
                                            (uint) GetMappedButton(buttonMapping, pressedButton1));
                                }
                                    break;
                                case 'f':
                                {
                                    var tempVal = new byte[9];
                                    Array.Copy(command, 1, tempVal, 0, tempVal.Length);
                                    var pressedButton2 = CalcByteUtil.ByteArrayToInt(tempVal);

                                    // Release uses the same range check and mapping, so it reaches
                                    // the same virtual button or trigger that the press did.
                                    if ((pressedButton2 > 0) && (pressedButton2 <= gamepadModel.ButtonNumber))
                                        ReleaseGamepadButton(gp, gpHandle, gamepadType,
                                            (uint) GetMappedButton(buttonMapping, pressedButton2));
                                }
                                    break;
                                case 'd':
                                    // d as disconnect
                                    readNextMsg = false;
                                    // Clearing readNextMsg stops the read from being re-armed
                                    // below; the loop still goes on through any commands after
                                    // this one.
                                    CloseConnection(btState.MacAddress);
                                    break;
                                // digital pov command
                                case 'p':
                                {
                                    var tempVal = new byte[9];
                                    Array.Copy(command, 1, tempVal, 0, tempVal.Length);
                                    var povDirection = CalcByteUtil.ByteArrayToInt(tempVal);

                                    // The decoded number is turned into a direction for POV 1 by
                                    // PovDirectionsUtils.
                                    gp.SetDevPov(gpHandle, 1u,
                                        PovDirectionsUtils.GetPovDirection(povDirection)
                                        );
                                }
                                    break;
                                // neutralized pov
                                case 'o':
                                    // Sets POV 1 back to neutral.
                                    gp.SetDevPov(gpHandle, 1u,
                                        PovDirectionsUtils.NEUTRAL
                                        );
                                    break;
                                // analog left stick
                                case 'l':
                                {
                                    // Stick commands carry two 4-byte values: X at offset 1 and Y
                                    // at offset 5.
                                    var tempX = new byte[4];
                                    var tempY = new byte[4];
                                    Array.Copy(command, 1, tempX, 0, 4);
                                    Array.Copy(command, 5, tempY, 0, 4);
                                    var x = CalcByteUtil.ByteArrayToInt(tempX);
                                    var y = CalcByteUtil.ByteArrayToInt(tempY);
                                    // Raw values are scaled against the model's MaxVal; the Y
                                    // conversion also takes the gamepad type into account.
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.X, AppUtil.ConvertXAxisData(x, axisMaxVal));
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.Y, AppUtil.ConvertYAxisData(y, axisMaxVal, gamepadType));
                                }
                                    break;
                                // analog right stick
                                case 'r':
                                {
                                    var tempX = new byte[4];
                                    var tempY = new byte[4];
                                    Array.Copy(command, 1, tempX, 0, 4);
                                    Array.Copy(command, 5, tempY, 0, 4);
                                    var x = CalcByteUtil.ByteArrayToInt(tempX);
                                    var y = CalcByteUtil.ByteArrayToInt(tempY);
                                    // Same layout as 'l', written to the RX and RY axes.
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.RX, AppUtil.ConvertXAxisData(x, axisMaxVal));
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.RY, AppUtil.ConvertYAxisData(y, axisMaxVal, gamepadType));
                                }
                                    break;
                                // recenter left stick
                                case 'g':
                                    // 50 is the midpoint of the 0 to 100 range that the trigger
                                    // handling below also uses.
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.X, 50f);
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.Y, 50f);
                                    break;
                                // recenter right stick
                                case 'h':
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.RX, 50f);
                                    gp.SetDevAxis(gpHandle, AxisValuesUtils.RY, 50f);
                                    break;
                            }
                        }
                    }
                    // A command cut off by the end of the read moves to the buffer's start, and the
                    // next read goes on after it.
                    btState.PartialCommandLength = nBytes % CommandUtil.CommandLength;
                    Array.Copy(btState.Buffer, nBytes - btState.PartialCommandLength, btState.Buffer, 0, btState.PartialCommandLength);
                    // After a 'd' command no new read is started, so the callback chain for this
                    // client ends here.
                    if (readNextMsg)
                    {
                        remoteClient.GetStream().BeginRead(btState.Buffer, btState.PartialCommandLength,
                            btState.Buffer.Length - btState.PartialCommandLength, ReceiveCallback, btState);
                    }
                }
                else
                {
                    // Reached on a zero-byte read, a disconnected socket or a missing session;
                    // waits 250 ms, then removes the session.
                    Thread.Sleep(250);
                    CloseConnection(btState.MacAddress);
                }
            }
            catch (IOException)
            {
                // The session is removed only when the state carried a socket.
                if (remoteClient != null)
                    CloseConnection(btState.MacAddress);
            }
            catch (ObjectDisposedException)
            {
               // ignore incase if disposed while theres a reading
            }
            catch (Exception err)
            {
                // Other errors, such as a failing gamepad call, end the session, as no read is
                // re-armed.
                Logger.Error(err);
                // Every path out of this method either re-arms one read or removes the session,
                // except the disposed case above, which does neither.
                CloseConnection(btState.MacAddress);
            }
        }

        /// <summary>
        /// The argument is the MAC address used as the session key. A second removal is tried when
        /// the first reports failure, and its result is not checked.
        /// </summary>
        private void CloseConnection(string remoteIp)
        {
            if (!_sessionManager.TryToRemoveSession(remoteIp))
            {
                _sessionManager.TryToRemoveSession(remoteIp);
            }
        }

        /// <summary>
        /// Translates a 1-based button number through buttonMapping.Buttons; for example 3 reads
        /// Buttons[2].Value. Any exception, such as an index past the list or a null mapping,
        /// leaves the default 1, so the input goes to button 1.
        /// </summary>
        private int GetMappedButton(ButtonMapping buttonMapping, int buttonValue)
        {
            var mappedButton = 1;
            try
            {
                mappedButton = (int)buttonMapping.Buttons[buttonValue - 1].Value;
            }
            catch (Exception)
            {
                // ignored
            }

            return mappedButton;
        }

        /// <summary>
        /// On vXbox, mapped buttons 11 and 12 drive the Z and RZ trigger axes to full instead of
        /// pressing a button, and 13 and 14 are ignored.
        /// </summary>
        private void PressGamepadButton(vGen gamepad, int deviceHandle, DevType gamepadType, uint pressedButton)
        {
            // Only vXbox gets special handling; every other type goes straight to SetDevButton.
            if (gamepadType.Equals(DevType.vXbox))
            {
                if (pressedButton.Equals(11) || pressedButton.Equals(12))
                {
                    // Mapped button 11 drives Z and 12 drives RZ, set to full at 100.
                    var axisNumber = pressedButton.Equals(11) ? (uint)AxisValuesUtils.Z : AxisValuesUtils.RZ;
                    gamepad.SetDevAxis(deviceHandle, axisNumber, 100f);
                    return;
                }

                // 13 and 14 never reach SetDevButton on vXbox, so they have no effect there.
                if (pressedButton.Equals(13) || pressedButton.Equals(14)) return;
            }

            gamepad.SetDevButton(deviceHandle, pressedButton, true);
        }

        /// <summary>
        /// Mirrors PressGamepadButton so a release undoes each press: on vXbox, 11 and 12 return Z
        /// and RZ to 0, and 13 and 14 are ignored.
        /// </summary>
        private void ReleaseGamepadButton(vGen gamepad, int deviceHandle, DevType gamepadType, uint pressedButton)
        {
            // Same branching as PressGamepadButton, with false and 0 in place of true and 100, so
            // each release undoes its press.
            if (gamepadType.Equals(DevType.vXbox))
            {
                if (pressedButton.Equals(11) || pressedButton.Equals(12))
                {
                    var axisNumber = pressedButton.Equals(11) ? (uint)AxisValuesUtils.Z : AxisValuesUtils.RZ;
                    gamepad.SetDevAxis(deviceHandle, axisNumber, 0f);
                    return;
                }

                if (pressedButton.Equals(13) || pressedButton.Equals(14)) return;
            }

            gamepad.SetDevButton(deviceHandle, pressedButton, false);
        }
    }
}
