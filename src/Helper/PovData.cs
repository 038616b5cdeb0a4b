/*
 * Maps direction codes 0–7 to the values the handlers pass to SetContPov, e.g. 4 gives 4500; any
 * other code gives -1.
 */
using System;

namespace DroidJoyServer.Helper
{
	public class PovData
	{
		public static Int32 GetPovDirection(Int32 direction)
		{
			switch (direction)
			{
			case 0:
				return 0;
			case 1:
				return 9000;
			case 2:
				return 18000;
			case 3:
				return 27000;
			case 4:
				return 4500;
			case 5:
				return 13500;
			case 6:
				return 22500;
			case 7:
				return 31500;
			default:
				return -1;
			}
		}
	}
}
