using System;
using System.Runtime.InteropServices;

namespace DroidJoyServer.Native
{
    internal static class NativeMethods
    {
        /// <summary>
        /// The message a second instance posts so that the running one shows its window.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
