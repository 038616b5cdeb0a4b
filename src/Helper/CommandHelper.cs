using System;
using System.Collections.Generic;

namespace DroidJoyServer.Helper
{
	class CommandHelper
	{
		/// <summary>
		/// Cuts the buffer into consecutive 10-byte commands, and drops any trailing partial
		/// command. For example, 25 bytes gives 2 commands.
		/// </summary>
		public static IEnumerable<byte[]> SplitToCommands(byte[] data, int bytesRead)
		{
			var result = new List<byte[]>();
			var pos = 0;
			
			for (var i = 0; i < bytesRead; i++)
			{
				// True when i reaches the 10th byte of the current chunk.
				if (i - pos == 09)
				{
					var buffer = new byte[10];
					Array.Copy(data, pos, buffer, 0, buffer.Length);
					result.Add(buffer);

					pos = i + 1;

				}
			}

			return result;
		}
	}
}
