using DroidJoyServer.Helper;

namespace DroidJoyServer.Util
{
    /// <summary>
    /// The handlers' name for CalcByte, whose ByteArrayToInt reads a big-endian int.
    /// </summary>
    public class CalcByteUtil : CalcByte
    {
    }
}
