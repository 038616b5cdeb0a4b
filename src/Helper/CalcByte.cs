/*
 * Reads the first four bytes of an array as a big-endian signed 32-bit integer; {0,0,1,2} gives
 * 258.
 */
using System;

namespace DroidJoyServer.Helper
{
	public class CalcByte
	{
		public static Int32 ByteArrayToInt(byte[] b)
        {
            Int32 conv = (b[0] << 24) | ((b[1] & 0xff) << 16) | ((b[2] & 0xff) << 8) | (b[3] & 0xff);

            return conv;
        }       
	}
}
