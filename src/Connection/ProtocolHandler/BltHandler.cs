/*
 * Turns a Bluetooth client's byte stream into vJoy input for the session found under the client's
 * MAC address. ReceiveCallback ends each read and cuts the bytes into 10-byte commands with
 * CommandHelper.SplitToCommands. It applies each command to the session's joystick, then starts
 * the next read with itself as callback, so one read per client is pending at a time. Bytes of an
 * incomplete command are carried in the state object's buffer from one read to the next. A
 * zero-byte read, a missing session, a 'd' command or a failure ends the session through
 * closeConnection.
 */
using System;
using System.Net.Sockets;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Connection.StateObjects;
using DroidJoyServer.Helper;
using System.Text;

namespace DroidJoyServer.Connection.ProtocolHandler
{
	class BltHandler
	{
		private static BltHandler instance;
		
		private readonly SessionManager sessionManager;
		private readonly ASCIIEncoding enc = new ASCIIEncoding();
		
		
		private BltHandler()
		{
			sessionManager = SessionManager.GetInstance();
		}
		
		public static BltHandler GetInstance()
		{
			if (instance != null)
			{
				return instance;
			}
		
			instance = new BltHandler();
		
			return instance;
		}
		
		public void ReceiveCallback(IAsyncResult result)
		{
			var state = (BltStateObject)result.AsyncState;
			var remoteSocket = state.remoteSocket;
			
			// The session is looked up before the read is ended; if it is gone, the callback takes
			// the branch that removes the session after a pause.
			var current = sessionManager.TryToGetVJoyModel(state.macAddress);
			
			// Only 'd' clears this; while it stays true, a new read is started after the batch.
			var shutdown = true;
			
			try
			{
				var bytesRead = remoteSocket.GetStream().EndRead(result);
				
				if (bytesRead > 0 && current != null)
				{
					// The device is acquired again if this process no longer owns it; if that
					// fails, the session is removed and no further read is started.
					if (current.Joystick.GetVJDStatus(current.Id) != VjdStat.VJD_STAT_OWN)
					{
						if (!current.Joystick.AcquireVJD(current.Id))
						{
							closeConnection(state.macAddress);
							return;
						}
					}
					
					// Adds the carried-over bytes already at the buffer's start, e.g. 3 carried
					// plus 25 read gives 28.
					bytesRead += state.partialCommandLength;
					// Fewer than 10 bytes are not parsed yet; they wait below for the rest of the command.
					if (bytesRead >= 10)
					{
						var data = CommandHelper.SplitToCommands(state.buffer, bytesRead);
	
						foreach (var dataCommand in data)
						{
							// Each command is one character code followed by a 9-byte payload;
							// codes not in the switch are ignored.
							var command = Convert.ToChar(dataCommand[0]);
							var buffer = new byte[9];
							
							Array.Copy(dataCommand, 1, buffer, 0, buffer.Length);
							
							switch(command)
		    				{
		    					case 'b':
		    						// The button number comes from the payload's first four bytes,
		    						// big-endian; values outside 1..ButtonNumber are dropped.
		    						var btnId = CalcByte.ByteArrayToInt(buffer);
		    						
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
		        					current.Joystick.SetContPov(PovData.GetPovDirection(pov), current.Id, 1);
		
		        					break;
		        				case 'o':
		        					current.Joystick.SetContPov(-1, current.Id, 1);
		
		        					break;
		    					case 'd':
		    						// The switch break does not leave the loop, so commands after
		    						// 'd' in the same batch are still applied.
		    						shutdown = false;
		    						closeConnection(state.macAddress);
		    						break;
		    					case 'l':
		    						// Payload bytes 0–3 give X and bytes 4–7 give Y; the ninth
		    						// byte is not used.
		    						var leftBytesX = new byte[4];
		    						var leftBytesY = new byte[4];
		
		    						Array.Copy(buffer, 0, leftBytesX, 0, 4);
		    						Array.Copy(buffer, 4, leftBytesY, 0, 4);
		
		    						var lvx = CalcByte.ByteArrayToInt(leftBytesX);
		    						var lvy = CalcByte.ByteArrayToInt(leftBytesY);
		
		    						current.Joystick.SetAxis (lvx, current.Id, HID_USAGES.HID_USAGE_X);
		    						current.Joystick.SetAxis (lvy, current.Id, HID_USAGES.HID_USAGE_Y);
		
		    						break;
		    					case 'r':
		    						var rightBytesX = new byte[4];
		    						var rightBytesY = new byte[4];
		
		    						Array.Copy(buffer, 0, rightBytesX, 0, 4);
		    						Array.Copy(buffer, 4, rightBytesY, 0, 4);
		
		    						var rvx = CalcByte.ByteArrayToInt(rightBytesX);
		    						var rvy = CalcByte.ByteArrayToInt(rightBytesY);
		    						
		    						current.Joystick.SetAxis (rvx, current.Id, HID_USAGES.HID_USAGE_RX);
		    						current.Joystick.SetAxis (rvy, current.Id, HID_USAGES.HID_USAGE_RY);
		
		    						break;
		    					case 'g':
		        					current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_X);
		    						current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_Y);
		    						break;
		    					case 'h':
		    						current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_RX);
		        					current.Joystick.SetAxis (0x8000 / 2, current.Id, HID_USAGES.HID_USAGE_RY);
		        					break;
		    				}
	
	        			}
					}
					
					// A command cut off by the end of the read moves to the buffer's start, and the next
					// read goes on after it.
					state.partialCommandLength = bytesRead % 10;
					// With 28 bytes, two commands are used and 8 remain, so bytes 20–27 move to
					// indexes 0–7. Below 10 bytes the copy runs from index 0 to index 0 and
					// changes nothing.
					Array.Copy(state.buffer, bytesRead - state.partialCommandLength, state.buffer, 0, state.partialCommandLength);
					if (shutdown)
					{
						var stream = remoteSocket.GetStream();
						stream.BeginRead(state.buffer, state.partialCommandLength, state.buffer.Length - state.partialCommandLength, ar => ReceiveCallback(ar), state);
					}
				}
				else {
					// Waits 250 ms before removing the session when the client sent nothing or has
					// no session.
					System.Threading.Thread.Sleep(250);
					closeConnection(state.macAddress);
				}
			}
			catch (System.IO.IOException)
			{
				if (remoteSocket != null)
				{
					closeConnection(state.macAddress);
				}
			}
			catch (ObjectDisposedException)
			{
				// A disposed stream ends the loop without removing the session or starting another
				// read.
				return;
			}
			catch (Exception)
			{
				// Any other failure, such as a joystick call, ends the session.
				closeConnection(state.macAddress);
			}
		}
		
		private void closeConnection(string macAddress) {
			// If the first removal reports false, it is tried once more; neither result reaches
			// the caller.
			var shall = sessionManager.TryToRemoveSession(macAddress);
			if (shall)
			{
				return;
			}
			
			sessionManager.TryToRemoveSession(macAddress);
			return;
		}
	}
}
