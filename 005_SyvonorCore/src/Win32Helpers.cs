using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Diagnostics.CodeAnalysis;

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

        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int WaitForMultipleObjects(int nCount, nint[] pHandles, bool bWaitAll, uint dwMilliseconds);
    }
}
