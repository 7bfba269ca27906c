using System;
using Microsoft.Win32.SafeHandles;

namespace Syvonor.Device
{
    /// <summary>
    /// Interface handle from WinUsb_Initialize; releasing it calls WinUsb_Free.
    /// </summary>
    public sealed class SafeWinUsbHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeWinUsbHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.WinUsb_Free(handle);
        }
    }
}
