/*
 * Event data naming the vJoy device and the client IP of a session being added.
 */
using System;
using DroidJoyServer.VJoyLogic.VJoyContainer;

namespace DroidJoyServer.Events
{
	public class VJoyAddSessionEventArgs: EventArgs
	{
		public VJoyAddSessionEventArgs(VJoyModel model, string ip)
		{
			Model = model;
			Ip = ip;
		}
		
		public VJoyModel Model { get; set; }
		public string Ip { get; set; }
	}
}
