using System;

namespace DroidJoyServer.Connection
{
    /// <summary>
    /// Abstracts the tcp and bluetooth servers so callers can start them and query local addresses
    /// without knowing which transport is in use.
    /// </summary>
    internal interface IConnectionManager
    {
        /// <summary>
        /// Retrieves local ip address.
        /// </summary>
        /// <returns>Ip address.</returns>
        string GetLocalIpAddress();

        /// <summary>
        /// Retrieves local bluetooth mac address.
        /// </summary>
        /// <returns>Mac address.</returns>
        string GetLocalBluetoothMacAddress();

        /// <summary>
        /// Raised when connection state changes; exposed as a settable property, so assigning it
        /// replaces any handler already set.
        /// </summary>
        EventHandler OnStateChangeEventHandler { get; set; }

        /// <summary>
        /// Starts both available connections servers (tcp & bluetooth).
        /// </summary>
        /// <returns>True if a connection is established.</returns>
        bool StartServer();

        /// <summary>
        /// Indicates that bluetooth communication is available.
        /// </summary>
        /// <returns>True if bluetooth service is available.</returns>
        bool IsBluetoothAvailable();
    }
}
