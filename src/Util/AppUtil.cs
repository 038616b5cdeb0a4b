using System;
using DroidJoyServer.Gamepad.Model;
using vGenInterfaceWrap;

namespace DroidJoyServer.Util
{
    public static class AppUtil
    {
        private const int MaxNumberOfGamepads = 4;

        /// <summary>
        /// Four gamepad tabs, four vJoy device keys.
        /// </summary>
        public static int GetMaxNumberOfGamepads()
        {
            return MaxNumberOfGamepads;
        }

        /// <summary>
        /// True while the gamepad's device is still owned by this program.
        /// </summary>
        public static bool HasValidGamepadState(GamepadModel gamepadModel)
        {
            var owned = false;
            gamepadModel.Gamepad.isDevOwned(gamepadModel.Id, gamepadModel.GamepadType, ref owned);
            return owned;
        }

        /// <summary>
        /// Acquires the gamepad's device again; on success the model keeps the new handle.
        /// </summary>
        public static bool TryToReAcquireGamepad(GamepadModel gamepadModel)
        {
            var handle = 0;
            if (gamepadModel.Gamepad.AcquireDev(gamepadModel.Id, gamepadModel.GamepadType, ref handle) != 0)
            {
                return false;
            }

            gamepadModel.DeviceHandle = handle;
            return true;
        }

        /// <summary>
        /// A stick value from 0 to maxVal as vGen's axis value, a percentage from 0 to 100.
        /// </summary>
        public static float ConvertXAxisData(int value, long maxVal)
        {
            return value * 100f / maxVal;
        }

        /// <summary>
        /// Like ConvertXAxisData, but turned over for vXbox, whose Y axis points up while the
        /// phone's points down.
        /// </summary>
        public static float ConvertYAxisData(int value, long maxVal, DevType gamepadType)
        {
            var converted = ConvertXAxisData(value, maxVal);
            return gamepadType == DevType.vXbox ? 100f - converted : converted;
        }

        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool IsValidUri(string text)
        {
            Uri uri;
            return Uri.TryCreate(text, UriKind.Absolute, out uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
