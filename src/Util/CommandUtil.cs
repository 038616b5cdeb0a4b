using System.Collections.Generic;
using DroidJoyServer.Helper;

namespace DroidJoyServer.Util
{
    public static class CommandUtil
    {
        /// <summary>
        /// Every command is 13 bytes: the command letter, then big-endian ints at bytes 1, 5 and 9.
        /// </summary>
        public const int CommandLength = 13;

        /// <summary>
        /// Cuts the received bytes into consecutive 13-byte commands and drops a trailing partial
        /// command.
        /// </summary>
        public static IEnumerable<byte[]> SplitToCommands(byte[] data, int bytesRead)
        {
            return CommandHelper.SplitToCommands(data, bytesRead, CommandLength);
        }
    }
}
