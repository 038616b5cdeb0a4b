/*
 * Turns a TCP client's stream of 10-byte commands into vJoy button and hat input for the session
 * keyed by the client's IP address. ReceiveCallback runs a read, split, apply and re-arm cycle,
 * carrying an incomplete command across receives through TcpStateObject.partialCommandLength. It
 * sets no stick axes: 'c' and 'e' are accepted and ignored, as are unknown codes.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.StateObjects;
using DroidJoyServer.Helper;
using System.Text;

namespace DroidJoyServer.Connection.ProtocolHandler
{
    public class TcpHandler
    {
        #region Singleton impl
        private static TcpHandler instance;
        
        private readonly SessionManager sessionManager;
        private readonly ASCIIEncoding enc = new ASCIIEncoding();
        
        private TcpHandler()
        {          
            sessionManager = SessionManager.GetInstance();
        }

        public static TcpHandler GetInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            instance = new TcpHandler();

            return instance;
        }
        #endregion

        #region Callbacks
        public void ReceiveCallback(IAsyncResult result)
		{
			var state = (TcpStateObject)result.AsyncState;
			var remoteSocket = state.remoteSocket;
			
			// A null session, like a zero-byte receive, leads to the branch that removes the
			// session after 250 ms.
			var current = sessionManager.TryToGetVJoyModel(state.remoteIp);

			var shutdown = true;
			
			try
			{
				var bytesRead = remoteSocket.EndReceive(result);
				
				if (bytesRead > 0 && current != null)
				{
					if (current.Joystick.GetVJDStatus(current.Id) != VjdStat.VJD_STAT_OWN)
					{
						if (!current.Joystick.AcquireVJD(current.Id))
						{
							// If the device cannot be reacquired, the session is removed and the
							// receive loop stops here.
							closeConnection(state.remoteIp);
							return;
						}
					}
					
					// From here on, bytesRead covers the whole filled region of the buffer, not
					// just this receive.
					bytesRead += state.partialCommandLength;
					// Fewer than 10 bytes are not parsed yet; they wait below for the rest of the command.
					if (bytesRead >= 10)
					{
						var data = CommandHelper.SplitToCommands(state.buffer, bytesRead);
	
						foreach (var dataCommand in data)
						{
							var command = Convert.ToChar(dataCommand[0]);
							var buffer = new byte[9];
							
							Array.Copy(dataCommand, 1, buffer, 0, buffer.Length);
							
							switch(command)
		    				{
		    					case 'b':
		    						var btnId = CalcByte.ByteArrayToInt(buffer);
		    						
		        					// The id comes from the payload's first four bytes,
		        					// big-endian; zero, negative values and ids above ButtonNumber
		        					// do nothing.
		        					if (btnId > 0 && btnId <= current.ButtonNumber)
		    						{
		    							current.Joystick.SetBtn(true, current.Id, (uint)btnId);
		        					}
		
		        					break;
		        				case 'f':
		        					var btnId2 = CalcByte.ByteArrayToInt(buffer);
		    						
		        					if (btnId2 > 0 && btnId2 <= current.ButtonNumber)
		    						{
		    							current.Joystick.SetBtn(false, current.Id, (uint)btnId2);
		        					}
		
		        					break;
		    					case 'p':
		        					var pov = CalcByte.ByteArrayToInt(buffer);
		        					// Direction codes outside 0..7 map to -1, the same value 'o'
		        					// sends.
		        					current.Joystick.SetContPov(PovData.GetPovDirection(pov), current.Id, 1);
		
		        					break;
		        				case 'o':
		        					current.Joystick.SetContPov(-1, current.Id, 1);
		
		        					break;
		    					case 'd':
		    						// No new receive follows this batch, but commands after 'd' in
		    						// the batch still run against the device.
		    						shutdown = false;
		    						closeConnection(state.remoteIp);
		    						break;
		    					case 'c':
		    						break;
		    					case 'e':
		    						break;
		    				}
	
	        			}
					}
					
					// A command cut off by the end of the read moves to the buffer's start, and the next
					// read goes on after it.
					state.partialCommandLength = bytesRead % 10;
					Array.Copy(state.buffer, bytesRead - state.partialCommandLength, state.buffer, 0, state.partialCommandLength);
					if (shutdown)
					{
						// Only the free space after the carried bytes is offered, so the cut-off
						// command is completed in place.
						remoteSocket.BeginReceive(state.buffer, state.partialCommandLength, state.buffer.Length - state.partialCommandLength, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);	
					}
				}
				else {
					System.Threading.Thread.Sleep(250);
					closeConnection(state.remoteIp);
				}
			}
			catch (SocketException)
			{
				if (remoteSocket != null)
				{
					// A socket error during the receive ends the session.
					closeConnection(state.remoteIp);
				}
			}
			catch (ObjectDisposedException)
			{
				// A closed socket ends the loop without another removal attempt.
				return;
			}
			catch (Exception)
			{
				// Any other failure, such as a joystick call, ends the session.
				closeConnection(state.remoteIp);
			}
		}
		
		private void closeConnection(string remoteIp) {
			var shall = sessionManager.TryToRemoveSession(remoteIp);
			if (shall)
			{
				return;
			}
			
			// A second removal attempt when the first reports false; the result is discarded.
			sessionManager.TryToRemoveSession(remoteIp);
			return;
		}
        #endregion
    }
}
