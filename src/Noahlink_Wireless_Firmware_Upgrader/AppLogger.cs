using System;
using NLog;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// The Upgrader's log, over NLog. Formats take string.Format placeholders ({0}).
    /// </summary>
    internal static class AppLogger
    {
        private static readonly Logger Logger = LogManager.GetLogger("NoahLinkWirelessUpgrader");

        public static bool IsDebugEnabled => Logger.IsDebugEnabled;

        public static void DebugFormat(string format, params object[] args)
        {
            Logger.Debug(format, args);
        }

        public static void ErrorFormat(string format, params object[] args)
        {
            Logger.Error(format, args);
        }

        /// <summary>
        /// The exception may be null.
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            Logger.Error(ex, message);
        }
    }
}
