using System;
using System.Linq;

namespace Syvonor.Core
{
    public static class ExceptionHelpers
    {
        /// <summary>
        /// string.Format for exception messages that never throws: without arguments the format is
        /// returned as it is, and a format that does not fit its arguments gives the format
        /// followed by the arguments.
        /// </summary>
        public static string SafeStringFormat(this string format, params object[] args)
        {
            if (format == null)
            {
                return string.Empty;
            }

            if (args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", args.Select(a => a?.ToString() ?? "null")) + "]";
            }
        }
    }
}
