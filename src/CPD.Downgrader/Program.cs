/*
 * Starts the downgrader with a flag saying whether unrestricted UI permission is granted, and
 * returns its exit code; any exception escaping the run is logged, printed with its message and
 * full details, and turned into exit code -1.
 */
using System;
using System.Security.Permissions;
using NLog;

namespace CPD.Downgrader
{
    public class Program
    {
        // ReSharper disable once InconsistentNaming
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static bool _hasIoPermission;

        public static int Main(string[] args)
        {
            try
            {
                _hasIoPermission = HasIOPermission();
                return new FirmwareDowngrader(_hasIoPermission).Run(args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                // Colour is changed only when the permission flag is set, as the downgrader itself
                // does.
                if (_hasIoPermission)
                    Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("ERROR: {0}", ex.Message);
                Console.WriteLine(ex);
                if (_hasIoPermission)
                    Console.ResetColor();
                return -1;
            }
        }

        private static bool HasIOPermission()
        {
            try
            {
                // If we can do UI stuff unrestricted than we have IO permission
                var uiPermission = new UIPermission(PermissionState.Unrestricted);
                return uiPermission.IsUnrestricted();
            }
            catch (Exception)
            {
                // A failed permission check counts as no IO permission, which gives plain,
                // uncoloured output.
                return false;
            }
        }
    }
}
