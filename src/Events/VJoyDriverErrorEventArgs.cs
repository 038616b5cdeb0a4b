using System;

namespace DroidJoyServer.Events
{
    public class VJoyDriverErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the given text unchanged in Message, with no check for null.
        /// </summary>
        public VJoyDriverErrorEventArgs(string exceptionMessage)
        {
            Message = exceptionMessage;
        }

        /// <summary>
        /// Has a public setter, so handlers can replace the text.
        /// </summary>
        public String Message { get; set; }
    }
}
