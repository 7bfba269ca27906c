using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;

namespace Syvonor.Core
{
    [ExcludeFromCodeCoverage]
    public static class Win32Helpers
    {
        /// <summary>
        /// Gets the last Win32 error message as a string.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetLastWin32ErrorMessage()
        {
            // Must be read right after the failing P/Invoke declared with SetLastError, because
            // any call in between can overwrite it.
            var errorCode = Marshal.GetLastWin32Error();
            return $"{GetMessage(errorCode)} ({errorCode:x})";
        }

        /// <summary>
        /// Get a Win32 error message as a string based on a specified error code.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetLastWin32ErrorMessage(int errorCode)
        {
            return $"{GetMessage(errorCode)} (0x{errorCode:x})";
        }

        public static string GetMessage(int errorCode)
        {
            // FormatMessage writes at most Capacity (512) characters. A longer message makes the
            // call fail, and the fallback text is returned.
            var buf = new StringBuilder(512);

            // A zero return means no text was produced, for example for a code the system does not
            // know.
            if (NativeMethods.FormatMessage(0x3200, System.IntPtr.Zero, errorCode, 0, buf, buf.Capacity, System.IntPtr.Zero) == 0)
            {
                return string.Format(CultureInfo.CurrentCulture, "Unknown Win32 error code {0:x}", errorCode);
            }

            return buf.ToString();
        }

        public static class Win32ErrorCodes
        {
            public const int ERROR_SUCCESS = 0x000000;
            public const int FILE_NOT_FOUND = 0x000002;
            public const int ERROR_BAD_COMMAND = 0x000016;
            public const int ERROR_GEN_FAILURE = 0x00001f;
            public const int ERROR_SEM_TIMEOUT = 0x000079;
            public const int ERROR_OPERATION_ABORTED = 0x0003e3;
            public const int ERROR_IO_INCOMPLETE = 0x0003e4;
            public const int ERROR_IO_PENDING = 0x0003e5;
        }

        [ExcludeFromCodeCoverage]
        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, BestFitMapping = true)]
            public static extern int FormatMessage(
                int dwFlags,
                IntPtr lpSource,
                int dwMessageId,
                int dwLanguageId,
                [Out] StringBuilder lpBuffer,
                int nSize,
                IntPtr arguments);
        }

        /// <summary>
        /// Managed stand-in for kernel32 WaitForMultipleObjects with the same results: the index of
        /// the signalled handle (the lowest when several are), 0 when bWaitAll is set and all are
        /// signalled, WAIT_TIMEOUT (258) on time-out. dwMilliseconds 0xFFFFFFFF waits forever.
        /// The handles are those of WaitHandle.SafeWaitHandle.DangerousGetHandle().
        /// </summary>
        public static int WaitForMultipleObjects(int nCount, nint[] pHandles, bool bWaitAll, uint dwMilliseconds)
        {
            var waitHandles = new WaitHandle[nCount];
            for (var i = 0; i < nCount; i++)
            {
                waitHandles[i] = new BorrowedWaitHandle(pHandles[i]);
            }

            try
            {
                var timeout = dwMilliseconds == uint.MaxValue ? Timeout.Infinite : (int)Math.Min(dwMilliseconds, int.MaxValue);
                if (bWaitAll)
                {
                    return WaitHandle.WaitAll(waitHandles, timeout) ? 0 : WaitTimeout;
                }

                return WaitHandle.WaitAny(waitHandles, timeout);
            }
            finally
            {
                foreach (var waitHandle in waitHandles)
                {
                    waitHandle.Dispose();
                }
            }
        }

        /// <summary>
        /// Result of WaitForMultipleObjects when the time-out elapsed (WAIT_TIMEOUT).
        /// </summary>
        private const int WaitTimeout = 258;

        /// <summary>
        /// Wraps a handle owned elsewhere; disposing the wrapper leaves the handle open.
        /// </summary>
        private sealed class BorrowedWaitHandle : WaitHandle
        {
            public BorrowedWaitHandle(IntPtr handle)
            {
                SafeWaitHandle = new SafeWaitHandle(handle, false);
            }
        }
    }
}
