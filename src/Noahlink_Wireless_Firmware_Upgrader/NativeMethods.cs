using System;
using System.Runtime.InteropServices;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// The user32 calls of the single-instance check: a second start broadcasts WM_SHOWME123, and
    /// the running Upgrader's WndProc brings its window to the front.
    /// </summary>
    internal class NativeMethods
    {
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// The same id in every process that registers this name.
        /// </summary>
        public static readonly int WM_SHOWME123 = RegisterWindowMessage("WM_SHOWME123");

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string message);
    }
}
