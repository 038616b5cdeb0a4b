/*
 * Applies stick-axis commands that arrive as UDP datagrams on one shared socket, and matches each
 * datagram to a session by its sender's IP address. Each datagram is one command: a character code
 * at index 0, then X in bytes 1–4 and Y in bytes 5–8, both big-endian. After each datagram, either
 * the callback or closeConnection starts the next ReceiveFrom. This keeps the socket serving other
 * senders when one session is removed.
 */
using System;
using System.Net.Sockets;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.StateObjects;
using DroidJoyServer.Helper;
using System.Net;

namespace DroidJoyServer.Connection.ProtocolHandler
{
	public class UdpHandler
	{
		#region Singleton impl
        private static UdpHandler instance;
        
        private readonly SessionManager sessionManager;
        
        private UdpHandler()
        {
            sessionManager = SessionManager.GetInstance();
        }

        public static UdpHandler GetInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            instance = new UdpHandler();

            return instance;
        }
        #endregion
        
        public void ReceiveCallbackUdp(IAsyncResult result)
		{
			var state = (UdpStateObject)result.AsyncState;
			var remoteSocket = state.remoteSocket;
			// Placeholder endpoint that EndReceiveFrom replaces with the datagram's sender.
			EndPoint senderRemote = new IPEndPoint(IPAddress.Any, 0);
			
			var remoteIp = string.Empty;
			
			try
			{
				var bytesRead = remoteSocket.EndReceiveFrom(result, ref senderRemote);
				// Only the address string is the session key, so datagrams from any port of one
				// host reach the same session.
				remoteIp = ((IPEndPoint)senderRemote).Address.ToString();

				var current = sessionManager.TryToGetVJoyModel(remoteIp);

				// A datagram shorter than 10 bytes, or one from an address with no session,
				// removes that address's session and keeps listening.
				if (bytesRead >= 10 && current != null)
				{
					if (current.Joystick.GetVJDStatus(current.Id) != VjdStat.VJD_STAT_OWN)
					{
						if (!current.Joystick.AcquireVJD(current.Id))
						{
							closeConnection(remoteSocket, state, remoteIp);
							// closeConnection has already started the next receive, so returning
							// here keeps to a single pending one.
							return;
						}
					}
					
					// Codes other than 'l', 'r', 'g' and 'h' change nothing but still lead to the
					// next receive.
					var command = Convert.ToChar(state.buffer[0]);
					
					int vx;
					int vy;
					var leftBytesX = new byte[4];
					var leftBytesY = new byte[4];
					
					switch(command)
    				{
    					case 'l':
							Array.Copy(state.buffer, 1, leftBytesX, 0, 4);
							Array.Copy(state.buffer, 5, leftBytesY, 0, 4);
							
							vx = CalcByte.ByteArrayToInt(leftBytesX);
							vy = CalcByte.ByteArrayToInt(leftBytesY);
							
							current.Joystick.SetAxis (vx, current.Id, HID_USAGES.HID_USAGE_X);
							current.Joystick.SetAxis (vy, current.Id, HID_USAGES.HID_USAGE_Y);
							
    						break;
    					case 'r':
    						var rightBytesX = new byte[4];
							var rightBytesY = new byte[4];

							Array.Copy(state.buffer, 1, rightBytesX, 0, 4);
							Array.Copy(state.buffer, 5, rightBytesY, 0, 4);

							vx = CalcByte.ByteArrayToInt(rightBytesX);
							vy = CalcByte.ByteArrayToInt(rightBytesY);
							
							current.Joystick.SetAxis (vx, current.Id, HID_USAGES.HID_USAGE_RX);
							current.Joystick.SetAxis (vy, current.Id, HID_USAGES.HID_USAGE_RY);
							
    						break;
    					case 'g':
        					// Writes 0x8000 / 2, that is 16384, to both left axes; 'h' writes it
        					// to the right pair.
        					current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_X);
							current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_Y);
    						break;
    					case 'h':
							current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_RX);
        					current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_RY);
							break;
    				}

					//receive next packet
					EndPoint senderLocal = new IPEndPoint(IPAddress.Any, 0);
					remoteSocket.BeginReceiveFrom(state.buffer, 0, state.buffer.Length, SocketFlags.None, ref senderLocal, new AsyncCallback(ReceiveCallbackUdp), state);	
				}
				else {
					closeConnection(remoteSocket, state, remoteIp);
				}
			}
			catch (SocketException)
			{
				if (remoteSocket != null)
				{
					closeConnection(remoteSocket, state, remoteIp);
				}
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (Exception)
			{
				// Any other failure, such as a joystick call, ends the sender's session, and the socket
				// goes on reading for the others.
				closeConnection(remoteSocket, state, remoteIp);
			}
		}

		private void closeConnection(Socket remoteSocket, UdpStateObject state, string remoteIp) {
			// Removes the session the address names, then restarts receiving into the same state
			// buffer from offset 0.
			sessionManager.TryToRemoveSession(remoteIp);
            EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
			remoteSocket.BeginReceiveFrom(state.buffer, 0, state.buffer.Length, SocketFlags.None, ref sender, new AsyncCallback(ReceiveCallbackUdp), state);
			return;
		}
	}
}
