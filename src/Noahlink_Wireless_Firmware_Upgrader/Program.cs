using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Nibelung.CPD;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    static class Program
    {
        /// <summary>
        /// The folder of the program, and of NoahD.exe and the firmware files beside it, ending with
        /// a path separator.
        /// </summary>
        public static string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

        /// <summary>
        /// The oldest CPD-1 .upd in location, by the version its manifest holds, handed to NoahD for
        /// a downgrade. A file name without folder: NoahD runs in location, and reads an argument
        /// starting with '/' as an option.
        /// </summary>
        public static string previousFWfileName = "";

        /*C* ******************************************
        *   The main entry point for the application.
        *   "-s" upgrades all devices without a window; the exit code is the form's.
        */
        [STAThread]
        static int Main(string[] args)
        {
            bool createdNew;
            using (Mutex mutex = new Mutex(true, "NoahLinkWirelessUpgrader", out createdNew))
            {
                if (!createdNew)
                {
                    // Another Upgrader runs already: its WndProc brings its window to the front.
                    NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME123, IntPtr.Zero, IntPtr.Zero);
                    return 0;
                }

                Syvonor.Logging.LogManager.Initialize(new Syvonor.Logging.NLogLoggerFactory());
                previousFWfileName = FindPreviousFirmwareFile();
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("Program.Main: Start. Location {0} Previous CPD-1 firmware {1}", location, previousFWfileName);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                int exitCode;
                // In silent mode the constructor does the whole upgrade and closes the form.
                NoahLinkWirelessUpgraderMainForm form = new NoahLinkWirelessUpgraderMainForm(out exitCode);
                if (!(args.Length == 1 && args[0] == "-s"))
                {
                    Application.Run(form);
                }
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("Program.Main: End. Exit code {0}", exitCode);
                return exitCode;
            }
        }

        /// <summary>
        /// The file name of the .upd with the lowest manifest version; "" when there is none.
        /// Files whose manifest fails the check are skipped.
        /// </summary>
        private static string FindPreviousFirmwareFile()
        {
            string previous = "";
            Version previousVersion = null;
            try
            {
                foreach (string file in Directory.GetFiles(location, "*.upd").OrderBy(f => f, StringComparer.Ordinal))
                {
                    Version version = FirmwareHelpers.VerifyGetUpdateVersion(file);
                    if (version != null && (previousVersion == null || version < previousVersion))
                    {
                        previousVersion = version;
                        previous = Path.GetFileName(file);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Program.FindPreviousFirmwareFile: ", ex);
            }
            return previous;
        }

        /// <summary>
        /// Removes the NLW.ini that an installer leaves in a temp folder to hand the language over
        /// (the form looks there after ProgramData); with all, also the one in ProgramData.
        /// </summary>
        public static void CleanUpFiles(bool all)
        {
            string machineTemp = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
            string systemRoot = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
            var files = new System.Collections.Generic.List<string>
            {
                Path.Combine(systemRoot, "Users", "Default", "AppData", "Local", "Temp", "NLW.ini")
            };
            if (!string.IsNullOrEmpty(machineTemp))
            {
                files.Add(Path.Combine(machineTemp, "NLW.ini"));
            }
            if (all)
            {
                files.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privevex", "Noah", "NLW.ini"));
            }

            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("Program.CleanUpFiles: Deleted {0}", file);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.ErrorFormat("Program.CleanUpFiles: Could not delete {0}. {1}", file, ex);
                }
            }
        }
    }
}
