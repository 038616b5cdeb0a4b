/*
 * Gamepad kinds, serialized to XML as "1" and "2" instead of their names.
 */
using System.Xml.Serialization;

namespace DroidJoyServer.Enum
{
    /// <remarks>Parameters are serializable (xml)</remarks>
    public enum GamepadType
    {
        [XmlEnum("1")]
        DINPUT = 1,
        [XmlEnum("2")]
        XINPUT = 2,
    }
}
