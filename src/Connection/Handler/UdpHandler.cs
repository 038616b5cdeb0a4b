/*
 * Applies analog-stick datagrams from clients to their virtual gamepads over one shared UDP
 * socket. Each ReceiveCallback completion reads a whole datagram into the start of the buffer,
 * finds the sender's session by IP, acts on the first byte, and queues the next ReceiveFrom with
 * the same UdpState, so the socket keeps a receive pending for all clients. Unlike the TCP path,
 * nothing carries over between datagrams. Closing a sender's session also re-arms the receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.State;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Util;
using Convert = System.Convert;

namespace DroidJoyServer.Connection.Handler {
internal class UdpHandler
{
    /// <summary>
    /// Created by the first GetInstance call and reused by every later one.
    /// </summary>
    private static UdpHandler _instance;
    /// <summary>
    /// Looked up by the sender's IP string taken from each datagram's endpoint.
    /// </summary>
    private readonly SessionManager _sessionManager;

    private UdpHandler()
    {
        _sessionManager = SessionManager.GetInstance(GamepadManager.GetInstance());
    }

    public static UdpHandler GetInstance()
    {
        if (_instance == null)
        {
            _instance = new UdpHandler();
        }
        return _instance;
    }

    public void ReceiveCallback(IAsyncResult result)
    {
        var state = (UdpState) result.AsyncState;
        var remoteSocket = state.RemoteSocket;
        // Placeholder that EndReceiveFrom replaces with the sender's address.
        EndPoint remoteEndpoint = new IPEndPoint(IPAddress.IPv6Any, 0);
        var remoteIp = string.Empty;

        try
        {
            var bytesRead = remoteSocket.EndReceiveFrom(result, ref remoteEndpoint);
            remoteIp = ((IPEndPoint) remoteEndpoint).Address.ToString();
            var gamepadModel = _sessionManager.TryToGetGamepadModel(remoteIp);

            // A datagram shorter than 13 bytes, or one from an IP without a session, ends that
            // IP's session instead of being applied.
            if (bytesRead >= 13 && gamepadModel != null)
            {
                if (!AppUtil.HasValidGamepadState(gamepadModel) && !AppUtil.TryToReAcquireGamepad(gamepadModel))
                {
                    if (!AppUtil.TryToReAcquireGamepad(gamepadModel))
                    {
                        CloseConnection(remoteSocket, state, remoteIp);
                        return;
                    }
                }

                // Only the first command in a datagram is read; for 'l' and 'r', bytes 1 to 4 hold
                // X and bytes 5 to 8 hold Y as integers.
                var protocolInstruction = Convert.ToChar( state.Buffer[0]);
                var xAxisBytes = new byte[4];
                var yAxisBytes = new byte[4];

                var gamepad = gamepadModel.Gamepad;
                var gamepadType = gamepadModel.GamepadType;
                var deviceHandle = gamepadModel.DeviceHandle;
                var maxVal = gamepadModel.MaxVal;

                switch (protocolInstruction)
                {
                    case 'l':
                        Array.Copy(state.Buffer, 1, xAxisBytes, 0, 4);
                        Array.Copy(state.Buffer, 5, yAxisBytes, 0, 4);
                        var convertedLxValue = CalcByteUtil.ByteArrayToInt(xAxisBytes);
                        var convertedLyValue = CalcByteUtil.ByteArrayToInt(yAxisBytes);

                        // Raw values are scaled against the device's MaxVal, and the Y conversion
                        // also takes the gamepad type.
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.X,
                            AppUtil.ConvertXAxisData(convertedLxValue, maxVal));
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.Y,
                            AppUtil.ConvertYAxisData(convertedLyValue, maxVal, gamepadType));
                        break;
                    case 'r':
                        Array.Copy(state.Buffer, 1, xAxisBytes, 0, 4);
                        Array.Copy(state.Buffer, 5, yAxisBytes, 0, 4);
                        var convertedRxValue = CalcByteUtil.ByteArrayToInt(xAxisBytes);
                        var convertedRyValue = CalcByteUtil.ByteArrayToInt(yAxisBytes);
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.RX,
                            AppUtil.ConvertXAxisData(convertedRxValue, maxVal));
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.RY,
                            AppUtil.ConvertYAxisData(convertedRyValue, maxVal, gamepadType));
                        break;
                    // 'g' and 'h' put the left or right stick back at 50 on both axes.
                    case 'g':
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.X, 50);
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.Y, 50);
                        break;
                    case 'h':
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.RX, 50);
                        gamepad.SetDevAxis(deviceHandle, AxisValuesUtils.RY, 50);
                        break;
                }

                // Re-arms the receive from offset 0, so the next datagram overwrites this one in
                // the buffer.
                EndPoint newRemote = new IPEndPoint(IPAddress.IPv6Any, 0);
                remoteSocket.BeginReceiveFrom(state.Buffer, 0, state.Buffer.Length, SocketFlags.None,
                    ref newRemote,
                    ReceiveCallback, state);
            }
            else
            {
                // receive is less than 13 bytes, most likely the connection disconnects
                // receive zero byte,  most likely the connection disconnects
                CloseConnection(remoteSocket, state, remoteIp);
            }
        }
        catch (SocketException)
        {
            // Drops the sender's session and keeps the socket reading.
            if (remoteSocket != null)
            {
                CloseConnection(remoteSocket, state, remoteIp);
            }
        }
        catch (ObjectDisposedException)
        {
            // The socket is closed, so there is nothing to read any more.
        }
        catch (Exception)
        {
            // Any other failure, such as a gamepad call, ends the sender's session, and the socket
            // goes on reading for the others.
            CloseConnection(remoteSocket, state, remoteIp);
        }
    }

    /// <summary>
    /// Drops the session, then queues a new receive; each error path and each short datagram relies
    /// on this to keep the shared socket listening.
    /// </summary>
    private void CloseConnection(Socket remoteSocket, UdpState state, string remoteIp)
    {
        _sessionManager.TryToRemoveSession(remoteIp);
        EndPoint newRemoteEndpoint = new IPEndPoint(IPAddress.IPv6Any, 0);
        remoteSocket.BeginReceiveFrom(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ref newRemoteEndpoint,
            ReceiveCallback, state);
    }
}
}
