using System;
using System.Linq;
using System.Text;
using Syvonor.Logging;

namespace Syvonor.Core
{
    /// <summary>
    /// Logging of calls into the public API and of the events it raises. API calls and Normal
    /// events are logged at Info, object lifetimes and Verbose events at Debug. Messages are
    /// formatted with ExceptionHelpers.SafeStringFormat, so a message without arguments is
    /// logged as it is.
    /// </summary>
    public static class ApiLoggingHelpers
    {
        public static bool IsApiLogEnabled(this ILogger logger)
        {
            return logger.IsInfoEnabled;
        }

        public static void LogApiCall(this ILogger logger, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("API CALL: " + format.SafeStringFormat(args));
            }
        }

        /// <summary>
        /// Like LogApiCall, without the "API CALL" prefix.
        /// </summary>
        public static void LogApiCallSimple(this ILogger logger, string format, params object[] args)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info(format.SafeStringFormat(args));
            }
        }

        /// <summary>
        /// Creation and disposal of API objects.
        /// </summary>
        public static void LogLifetimeApiCall(this ILogger logger, string format, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("API LIFETIME: " + format.SafeStringFormat(args));
            }
        }

        public static void LogApiEvent(this ILogger logger, string format, params object[] args)
        {
            LogApiEvent(logger, LogLevelVerbosity.Normal, format, args);
        }

        public static void LogApiEvent(this ILogger logger, LogLevelVerbosity verbosity, string format, params object[] args)
        {
            var level = verbosity == LogLevelVerbosity.Normal ? LogLevel.Info : LogLevel.Debug;
            if (level == LogLevel.Info ? logger.IsInfoEnabled : logger.IsDebugEnabled)
            {
                logger.Log(level, "API EVENT: " + format.SafeStringFormat(args));
            }
        }

        /// <summary>
        /// verbosity is a LogLevelVerbosity value.
        /// </summary>
        public static void LogApiEvent(this ILogger logger, int verbosity, string format, params object[] args)
        {
            LogApiEvent(logger, (LogLevelVerbosity)verbosity, format, args);
        }

        /// <summary>
        /// A header line followed by the name/value pairs, one per line, names padded to one width.
        /// </summary>
        public static string DumpParms(string header, params object[] nameValuePairs)
        {
            return header + ":" + Environment.NewLine + DumpRawParms(nameValuePairs);
        }

        /// <summary>
        /// Lines of "name : value" from alternating names and values, names padded to the longest.
        /// A missing last value prints as empty, a null value as "&lt;null&gt;".
        /// </summary>
        public static string DumpRawParms(params object[] nameValuePairs)
        {
            if (nameValuePairs == null || nameValuePairs.Length == 0)
            {
                return string.Empty;
            }

            var names = nameValuePairs.Where((p, i) => i % 2 == 0).Select(p => p?.ToString() ?? string.Empty).ToArray();
            var width = names.Max(n => n.Length);
            var sb = new StringBuilder();
            for (var i = 0; i < names.Length; i++)
            {
                var valueIndex = 2 * i + 1;
                var value = valueIndex < nameValuePairs.Length ? nameValuePairs[valueIndex]?.ToString() ?? "<null>" : string.Empty;
                sb.Append("\t").Append(names[i].PadRight(width)).Append(" : ").Append(value).AppendLine();
            }

            return sb.ToString();
        }
    }
}
