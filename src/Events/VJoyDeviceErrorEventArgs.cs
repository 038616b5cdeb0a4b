/*
 * Event data carrying the messages collected during vJoy device setup.
 */
using System;
using System.Collections.Generic;

namespace DroidJoyServer.Events
{
	public class VJoyDeviceErrorEventArgs : EventArgs
	{
		public VJoyDeviceErrorEventArgs (List<string> exceptionMessages)
		{
			Messages = exceptionMessages;
		}
		
		public List<string> Messages { get; set; }
	}
}
