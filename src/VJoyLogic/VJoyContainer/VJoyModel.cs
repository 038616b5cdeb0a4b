/*
 * Holds one vJoy device's id, driver handle, button count and X-axis maximum, identified by the id
 * alone.
 */
using System;
using vJoyInterfaceWrap;

namespace DroidJoyServer.VJoyLogic.VJoyContainer
{
	public class VJoyModel
	{
		public VJoyModel (uint id, vJoy joystick, int buttonNumber, long maxVal)
		{
			Id = id;
			Joystick = joystick;
			ButtonNumber = buttonNumber;
			MaxVal = maxVal;
		}
		
		public uint Id { get; private set; }
		public vJoy Joystick { get; set; }
		public long MaxVal { get; private set; }
		public Int32 ButtonNumber { get; set; } 
		
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
		
		/// <summary>
		/// Only the Ids are compared; a null or a non-VJoyModel argument gives false, and
		/// GetHashCode uses the same Id.
		/// </summary>
		public override bool Equals(object obj)
		{
			var model = obj as VJoyModel;
			if (model == null)
			{
				return false;
			}
			return model.Id == Id;
		}
	}
}
