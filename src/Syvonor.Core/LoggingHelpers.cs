using System.Collections.Generic;
using System.Linq;

namespace Syvonor.Core
{
    public static class LoggingHelpers
    {
        /// <summary>
        /// Hex text of a buffer for log messages, with its length: "[01, 02] (2 bytes)". A null
        /// buffer gives "&lt;null&gt;".
        /// </summary>
        public static string DebugBufferToString(this IEnumerable<byte> data)
        {
            if (data == null)
            {
                return "<null>";
            }

            var bytes = data as byte[] ?? data.ToArray();
            return $"{bytes.ToHexString()} ({bytes.Length} bytes)";
        }
    }
}
