namespace DroidJoyServer.Util
{
    /// <summary>
    /// The axis numbers of vGen's SetDevAxis.
    /// </summary>
    public static class AxisValuesUtils
    {
        public const uint X = 1;
        public const uint Y = 2;
        public const uint Z = 3;
        public const uint RX = 4;
        public const uint RY = 5;
        public const uint RZ = 6;
    }
}
