/*
 * Numbers the gamepad buttons from 1 to 14; each XmlEnum attribute makes XML serialization write a
 * member as its number text, such as "9" for TRIGGER_LEFT, instead of its name.
 */
using System.Xml.Serialization;

namespace DroidJoyServer.Enum
{
    /// <remarks>Parameters are serializable (xml)</remarks>
    public enum GamepadButtonType
    {
        /// <summary>
        /// Each XmlEnum text matches the member's integer value, so both forms agree.
        /// </summary>
        [XmlEnum("1")]
        BUTTON_A = 1,
        [XmlEnum("2")]
        BUTTON_B = 2,
        [XmlEnum("3")]
        BUTTON_X = 3,
        [XmlEnum("4")]
        BUTTON_Y = 4,
        [XmlEnum("5")]
        SHOULDER_LEFT = 5,
        [XmlEnum("6")]
        SHOULDER_RIGHT = 6,
        [XmlEnum("7")]
        BUTTON_MENU = 7,
        [XmlEnum("8")]
        BUTTON_START = 8,
        [XmlEnum("9")]
        TRIGGER_LEFT = 9,
        [XmlEnum("10")]
        TRIGGER_RIGHT = 10,
        [XmlEnum("11")]
        VOLUME_LEFT = 11,
        [XmlEnum("12")]
        VOLUME_RIGHT = 12,
        [XmlEnum("13")]
        BUTTON_Z = 13, 
        [XmlEnum("14")]
        BUTTON_C = 14,
    }
}
