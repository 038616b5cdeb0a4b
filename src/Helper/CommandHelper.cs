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
			return SplitToCommands(data, bytesRead, 10);
		}

		/// <summary>
		/// Cuts the buffer into consecutive commands of commandLength bytes, and drops any
		/// trailing partial command.
		/// </summary>
		public static IEnumerable<byte[]> SplitToCommands(byte[] data, int bytesRead, int commandLength)
		{
			var result = new List<byte[]>();
			var pos = 0;
			
			for (var i = 0; i < bytesRead; i++)
			{
				// True when i reaches the last byte of the current chunk.
				if (i - pos == commandLength - 1)
				{
					var buffer = new byte[commandLength];
					Array.Copy(data, pos, buffer, 0, buffer.Length);
					result.Add(buffer);

					pos = i + 1;

				}
			}

			return result;
		}
	}
}
