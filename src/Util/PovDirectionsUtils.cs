using DroidJoyServer.Helper;

namespace DroidJoyServer.Util
{
    public static class PovDirectionsUtils
    {
        /// <summary>
        /// vGen's value for a centred POV.
        /// </summary>
        public const float NEUTRAL = -1f;

        /// <summary>
        /// Turns a direction code (see PovData) into vGen's SetDevPov value, the direction's share
        /// of a full turn from 0 to 100, e.g. 1 (right) gives 25. An unknown code is centred.
        /// </summary>
        public static float GetPovDirection(int direction)
        {
            var hundredthsOfDegree = PovData.GetPovDirection(direction);
            return hundredthsOfDegree < 0 ? NEUTRAL : hundredthsOfDegree / 360f;
        }
    }
}
