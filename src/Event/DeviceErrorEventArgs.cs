/*
 * Event data carrying a list of device error messages; only the constructor sets the list.
 */
using System;
using System.Collections.Generic;

namespace DroidJoyServer.Event
{
    public class DeviceErrorEventArgs : EventArgs
    {
        public DeviceErrorEventArgs(List<string> exceptionMessages)
        {
            ExceptionMessages = exceptionMessages;
        }

        public List<string> ExceptionMessages { get; private set; }
    }
}
