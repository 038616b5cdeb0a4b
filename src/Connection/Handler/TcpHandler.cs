/*
 * Turns a TCP client's stream of button and POV commands into calls on the virtual gamepad bound
 * to that client's session. ReceiveCallback is the completion routine of an asynchronous receive.
 * It ends the read, looks up the gamepad by the client's IP through the session manager, parses
 * whole commands out of the state's buffer, and queues the next receive with the same TcpState, so
 * each connection is served by a chain of callbacks. Bytes of an unfinished command carry over in
 * the buffer between callbacks. Most ways the chain stops, whether a disconnect command, an empty
 * read, a missing session or an error, go through CloseConnection, which drops the session.
 */
using System;
using System.Net.Sockets;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.State;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Gamepad.Model;
using vGenInterfaceWrap;
using NLog;
using DroidJoyServer.Util;

namespace DroidJoyServer.Connection.Handler
{
    public class TcpHandler
    {
        /// <summary>
        /// Used only to log unexpected exceptions in ReceiveCallback.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created by the first GetInstance call and reused by every later one.
        /// </summary>
        private static TcpHandler _instance;
        /// <summary>
        /// Maps a client IP string to its gamepad model; every lookup and removal here is keyed by
        /// that string.
        /// </summary>
        private readonly SessionManager _sessionManager;

        private TcpHandler()
        {
            _sessionManager = SessionManager.GetInstance(GamepadManager.GetInstance());
        }

        public static TcpHandler GetInstance()
        {
            if (_instance == null)
            {
                _instance = new TcpHandler();
            }

            return _instance;
        }

        /// <summary>
        /// The cast below requires this to be passed to BeginReceive with a TcpState as the state
        /// object.
        /// </summary>
        public void ReceiveCallback(IAsyncResult result)
        {
            var clientState = (TcpState) result.AsyncState;
            var remoteSocket = clientState.RemoteSocket;
            // Cleared only by the 'd' command, so that the receive at the end is not queued again
            // after the session has been closed.
            var clientCommunicationEstablished = true;

            try
            {
                var remoteIp = clientState.RemoteIp;
                // A null model means the IP has no session, and control goes to the closing branch
                // below.
                var gamepadModel = _sessionManager.TryToGetGamepadModel(remoteIp);

                var bytesRead = remoteSocket.EndReceive(result);
                if (bytesRead > 0 && gamepadModel != null)
                {
                    // When the gamepad state is not valid and cannot be reacquired, the session is
                    // closed and no receive is queued, so the bytes just read are dropped.
                    if (!AppUtil.HasValidGamepadState(gamepadModel) && !AppUtil.TryToReAcquireGamepad(gamepadModel))
                    {
                        if (!AppUtil.TryToReAcquireGamepad(gamepadModel))
                        {
                            CloseConnection(clientState.RemoteIp);
                            return;
                        }
                    }

                    // The bytes kept from the last read already sit at the start of the buffer, so
                    // after this the count covers everything from index 0.
                    bytesRead += clientState.PartialCommandLength;
                    // Fewer than 13 bytes are not parsed yet; they wait below for the rest of the
                    // command.
                    if (bytesRead >= 13)
                    {
                        // Each element starts with an instruction character; for 'b', 'f' and 'p'
                        // a 9-byte number follows at offsets 1 to 9.
                        var commandBytesArr = CommandUtil.SplitToCommands(clientState.Buffer, bytesRead);
                        var gamepad = gamepadModel.Gamepad;
                        var gamepadType = gamepadModel.GamepadType;
                        var deviceHandle = gamepadModel.DeviceHandle;

                        var currentButtonMapping = gamepadModel.ButtonMapping;

                        foreach (var commandBytes in commandBytesArr)
                        {
                            var protocolInstruction = Convert.ToChar(commandBytes[0]);
                            switch (protocolInstruction)
                            {
                                case 'b':
                                    var buttonPressedBytes = new byte[9];
                                    Array.Copy(commandBytes, 1, buttonPressedBytes, 0, buttonPressedBytes.Length);
                                    var pressedButtonValue = CalcByteUtil.ByteArrayToInt(buttonPressedBytes);
                                    // Values outside 1 to ButtonNumber are ignored, so a zero or
                                    // too-high button number sends nothing to the gamepad.
                                    if (pressedButtonValue > 0 && pressedButtonValue <= gamepadModel.ButtonNumber)
                                    {
                                        var mappedPressedButton = GetMappedButton(currentButtonMapping, pressedButtonValue);
                                        PressGamepadButton(gamepad, deviceHandle, gamepadType, (uint)mappedPressedButton);
                                    }
                                    break;
                                case 'f':
                                    var buttonReleasedBytes = new byte[9];
                                    Array.Copy(commandBytes, 1, buttonReleasedBytes, 0, buttonReleasedBytes.Length);
                                    var releasedButtonValue = CalcByteUtil.ByteArrayToInt(buttonReleasedBytes);
                                    if (releasedButtonValue > 0 && releasedButtonValue <= gamepadModel.ButtonNumber)
                                    {
                                        var mappedPressedButton = GetMappedButton(currentButtonMapping, releasedButtonValue);
                                        ReleaseGamepadButton(gamepad, deviceHandle, gamepadType, (uint)mappedPressedButton);
                                    }
                                    break;
                                case 'd':
                                    // Any later commands in the same read are still applied, but
                                    // no further receive is queued.
                                    clientCommunicationEstablished = false;
                                    // client disconnect, close server connection
                                    CloseConnection(clientState.RemoteIp);
                                    break;
                                case 'p':
                                    var pressedPovDirBytes = new byte[9];
                                    Array.Copy(commandBytes, 1, pressedPovDirBytes, 0, pressedPovDirBytes.Length);
                                    var povDirValue = CalcByteUtil.ByteArrayToInt(pressedPovDirBytes);
                                    // POV hat 1 is set to the direction the client's value maps
                                    // to; 'o' below returns it to neutral.
                                    var mappedPovDir = PovDirectionsUtils.GetPovDirection(povDirValue);
                                    gamepad.SetDevPov(deviceHandle, 1, mappedPovDir);
                                    break;
                                case 'o':
                                    gamepad.SetDevPov(deviceHandle, 1, PovDirectionsUtils.NEUTRAL);
                                    break;
                                // 'c' and 'e' are accepted and ignored, and any other character
                                // falls through the switch with no effect.
                                case 'c':
                                    break;
                                case 'e':
                                    break;
                            }
                        }
                    }

                    // A command cut off by the end of the read moves to the buffer's start, and the
                    // next read goes on after it.
                    clientState.PartialCommandLength = bytesRead % CommandUtil.CommandLength;
                    // For example, with 25 bytes in hand and a command length of 10, the last 5
                    // bytes move to index 0 and the next receive writes from index 5.
                    Array.Copy(clientState.Buffer, bytesRead - clientState.PartialCommandLength, clientState.Buffer, 0, clientState.PartialCommandLength);
                    if (clientCommunicationEstablished)
                    {
                        // continuously listening for further receptions
                        remoteSocket.BeginReceive(clientState.Buffer, clientState.PartialCommandLength,
                            clientState.Buffer.Length - clientState.PartialCommandLength, SocketFlags.None,
                            ReceiveCallback, clientState);
                    }
                }
                else
                {
                    // read no bytes from client, server shut down
                    System.Threading.Thread.Sleep(250); // sleep 250ms to to wait for shutdown
                    // Also reached when data arrives from an IP with no session, so that client's
                    // connection ends the same way.
                    CloseConnection(clientState.RemoteIp);
                }
            }
            catch (SocketException)
            {
                // No receive is queued again on this path, so the connection's callback chain
                // stops.
                if (remoteSocket != null)
                {
                    // close Tcp connection
                    CloseConnection(clientState.RemoteIp);
                }
            }
            catch (ObjectDisposedException)
            {
                // means the socket is already closed
            }
            catch (Exception ex)
            {
                // No receive is queued again, so the session ends.
                Logger.Error(ex);
                CloseConnection(clientState.RemoteIp);
            }
        }

        /// <summary>
        /// Ends the session only through the session manager, keyed by IP; a second removal is
        /// tried when the first returns false.
        /// </summary>
        private void CloseConnection(string remoteIp)
        {
            if (!_sessionManager.TryToRemoveSession(remoteIp))
            {
                _sessionManager.TryToRemoveSession(remoteIp);
            }
        }

        /// <summary>
        /// Buttons are 1-based on the wire and 0-based in the mapping, so client button 3 reads
        /// Buttons[2]; any failure there, such as a missing entry, falls back to button 1.
        /// </summary>
        private int GetMappedButton(Setting.ButtonMapping buttonMapping, int buttonValue)
        {
            var mappedValue = 1;
            try
            {
                mappedValue = (int) buttonMapping.Buttons[buttonValue - 1].Value;
            }
            catch (Exception)
            {
            }

            return mappedValue;
        }

        /// <summary>
        /// On an Xbox-type device, buttons 11 and 12 become full deflection of the Z and RZ axes,
        /// 13 and 14 are dropped, and every other number is passed on as a button; other device
        /// types get the number unchanged.
        /// </summary>
        private void PressGamepadButton(vGen gamepad, int deviceHandle, DevType gamepadType, uint pressedButton)
        {
            if (gamepadType.Equals(DevType.vXbox))
            {
                // z axis for emulating trigger buttons
                if (pressedButton.Equals(11u) || pressedButton.Equals(12u))
                {
                    var triggerAxis = pressedButton.Equals(11u)
                        ? AxisValuesUtils.Z
                        : AxisValuesUtils.RZ;
                    gamepad.SetDevAxis(deviceHandle, triggerAxis, 100);
                }
                else if (!pressedButton.Equals(13u) && !pressedButton.Equals(14u))
                {
                    // L3 and R3 aren't emulated in Xbox360 gamepads
                    gamepad.SetDevButton(deviceHandle, pressedButton, true);
                }
            }
            else
            {
                gamepad.SetDevButton(deviceHandle, pressedButton, true);
            }
        }

        /// <summary>
        /// Mirrors PressGamepadButton, with the triggers set back to 0 and buttons released, so a
        /// press and a release of the same number act on the same control.
        /// </summary>
        private void ReleaseGamepadButton(vGen gamepad, int deviceHandle, DevType gamepadType, uint pressedButton)
        {
            if (gamepadType.Equals(DevType.vXbox))
            {
                // z axis for emulating trigger buttons
                if (pressedButton.Equals(11u) || pressedButton.Equals(12u))
                {
                    var triggerAxis = pressedButton.Equals(11u)
                        ? AxisValuesUtils.Z
                        : AxisValuesUtils.RZ;
                    gamepad.SetDevAxis(deviceHandle, triggerAxis, 0);
                }
                else if (!pressedButton.Equals(13u) && !pressedButton.Equals(14u))
                {
                    // L3 and R3 aren't emulated in Xbox360 gamepads
                    gamepad.SetDevButton(deviceHandle, pressedButton, false);
                }
            }
            else
            {
                gamepad.SetDevButton(deviceHandle, pressedButton, false);
            }
        }
    }
}
