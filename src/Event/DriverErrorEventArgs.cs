using System;
using System.Collections.Generic;

namespace DroidJoyServer.Event
{
    /// <summary>
    /// Collects the driver error texts from one configuration pass.
    /// </summary>
    public class DriverErrorEventArgs : EventArgs
    {
        public DriverErrorEventArgs(List<string> exceptionMessages)
        {
            ExceptionMessages = exceptionMessages;
        }

        public List<string> ExceptionMessages { get; private set; }
    }
}
