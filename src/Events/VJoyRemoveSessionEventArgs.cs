/*
 * Event data naming the vJoy device and the client IP of a session being removed.
 */
using System;
using System.Net.Sockets;
using DroidJoyServer.VJoyLogic.VJoyContainer;

namespace DroidJoyServer.Events
{
	public class VJoyRemoveSessionEventArgs : EventArgs
	{
		public VJoyRemoveSessionEventArgs (VJoyModel model, string ip)
		{
			Model = model;
			Ip = ip;
		}
		
		public VJoyModel Model { get; set; }
		public string Ip { get; set; }
	}
}
