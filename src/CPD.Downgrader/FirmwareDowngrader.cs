using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Nibelung.CPD;

namespace CPD.Downgrader
{
    /// <summary>
    /// Main driver class for downgrading NoahLINK Wireless Firmware.
    /// </summary>
    internal class FirmwareDowngrader
    {
        private readonly bool _hasIoPermission;

        private bool _isDowngrade;
        private bool _suppressPrompt;
        private bool _autoSelectFirstDevice;

        private SafeConsole _console;

        /// <summary>
        /// Template strings for console program headerns and commands.
        /// </summary>
        private const string ProgramHeader = "CPD Downgrader version {0}";
        /// <summary>
        /// {0} is filled with Environment.NewLine by ShowError, so each option lands on its own
        /// line.
        /// </summary>
        private const string HelpText = "Syntax: Downgrader [options] <upd-manifest>{0}{0}Options:" +
            "{0} /Y     Suppresses prompting to confirm you want to apply the update." +
            "{0} /F     Automatically select first NoahLINK Wireless found." +
            "{0}";

        /// <summary>
        /// Creates a downgrade driver.
        /// </summary>
        /// <param name="hasIoPermission">
        /// Determines whether or not I/O is permitted.
        /// </param>
        public FirmwareDowngrader(bool hasIoPermission)
        {
            // This flag decides both whether console styling is used and whether a graphical
            // progress bar or plain percentage lines are shown.
            _hasIoPermission = hasIoPermission;
        }

        /// <summary>
        /// Runs the console downgrade app with the specified args.
        /// </summary>
        public int Run(string[] args)
        {
            // Initialize console access
            _console = new SafeConsole(!_hasIoPermission);

            // Parse the console args to obtain the update file
            string updateManifest = ParseArguments(args);
            // A null manifest means ParseArguments has already reported the problem.
            if (updateManifest == null)
                return -1;

            // If IO is permitted
            if (_hasIoPermission)
            {
                // Recreate the console with suppression permission
                _console = new SafeConsole(_suppressPrompt);
            }

            // Verify the update manifest and get the version
            Version manifestVersion = FirmwareHelpers.VerifyGetUpdateVersion(updateManifest);
            // A null version means the manifest failed verification, so nothing is offered for
            // install.
            if (manifestVersion == null)
            {
                ShowError(false, "Invalid UPD manifest!");
                return -1;
            }

            _console.WriteLine("This tool is for test purposes only!");
            _console.WriteLine();
            _console.WriteLine(string.Format("Manifest '{0}' containing Firmware version {1} found", updateManifest, manifestVersion));
            _console.WriteLine();

            // Get all the attached and connected remote NoahLINK Wireless
            IEnumeratedDevice[] enumeratedDevices = new DeviceEnumerator().EnumerateAllDevices(true);
            if (enumeratedDevices.Length == 0)
            {
                ShowError(false, "No NoahLINK Wireless's found!");
                return -1;
            }

            // This is a zero-based index into enumeratedDevices. SimpleMenu already returns
            // choices as zero-based.
            int menuItemId;

            // If auto-selecting
            if (_autoSelectFirstDevice)
            {
                // Use the first item
                menuItemId = 0;
            }
            else
            {
                // Allow the user to select the device
                int? selectedChoice = SimpleMenu.UserMenu(enumeratedDevices.Select(r => r.DeviceInfo.ToString()).ToList(), "NoahLINK Wireless's found");
                _console.WriteLine();
                _console.WriteLine();
                // Escape at the menu ends the run with exit code 0, as a user choice rather than
                // an error.
                if (selectedChoice == null)
                    return 0;

                // Get the menu item they decided to go with
                menuItemId = (int)selectedChoice;
            }

            // Update the selected item
            IEnumeratedDevice enumeratedDevice = enumeratedDevices[menuItemId];
            // The exit code is 0 whether the update is applied, aborted at the prompt or reported
            // as failed through the callback.
            TryUpdate(updateManifest, manifestVersion, enumeratedDevice);
            return 0;
        }

        /// <summary>
        /// Displays an error to the user, optionally showing help information.
        /// </summary>
        private void ShowError(bool showSyntax, string errorMessage)
        {
            // Outputting full syntax
            if (showSyntax)
            {
                // Show the program header
                _console.WriteLine();
                _console.WriteLine(string.Format(ProgramHeader, GetProgramVersion()));
                _console.WriteLine();

                // Display the error in red
                _console.SetForegroundColor(ConsoleColor.Red);
                _console.WriteLine(errorMessage);
                _console.ResetColor();
                _console.WriteLine();
                _console.WriteLine(string.Format(HelpText, Environment.NewLine));
            }
            else
            {
                // Give a one liner justs the error
                _console.SetForegroundColor(ConsoleColor.Red);
                _console.WriteLine(errorMessage);
                _console.ResetColor();
            }
        }

        /// <summary>
        /// Gets the version of the driver.
        /// </summary>
        private static string GetProgramVersion()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // This falls back to "1.0" when the assembly has no location to read a file version
            // from.
            return executingAssembly.Location == null ?
                "1.0" : FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion;
        }

        /// <summary>
        /// Parses command line arguments and returns the update manifest path.
        /// </summary>
        private string ParseArguments(IEnumerable<string> args)
        {
            // Process all the file strings
            string updateManifest = null;
            // A later plain argument replaces an earlier one, so the last non-option argument
            // becomes the manifest. An unknown option stops parsing at once, even if a manifest
            // was already given.
            foreach (string val in args)
            {
                // Get a copy of the file string in the proper case and using forward slashes
                string val2 = val.ToUpperInvariant().Replace('-', '/');

                // Handle the /Y option
                if (val2 == "/Y")
                {
                    _suppressPrompt = true;
                }
                // Handle the /F option
                else if (val2 == "/F")
                {
                    _autoSelectFirstDevice = true;
                }
                // Bad option
                else if (val2.StartsWith("/"))
                {
                    ShowError(true, "Unknown option: " + val);
                    return null;
                }
                // Just a normal file/device string
                else
                {
                    // Options are checked before the path, so a path starting with '/' or '-' is
                    // rejected as an unknown option.
                    updateManifest = val;
                }
            }

            // Verify a file was specified
            if (updateManifest == null)
            {
                ShowError(true, "Missing parameter");
                return null;
            }

            // Check UPD manifest existence
            if (!File.Exists(updateManifest))
            {
                ShowError(false, "UPD manifest '" + updateManifest + "' not found!");
                return null;
            }
            
            // Return the parsed manifest
            return updateManifest;
        }

        /// <summary>
        /// Checks for specific updates and applies one if available.
        /// </summary>
        private void TryUpdate(string updateManifest, Version manifestVersion, IEnumeratedDevice enumeratedDevice)
        { 
            // Determine whether or not an update is available
            bool isUpgrade = manifestVersion > enumeratedDevice.DeviceInfo.FirmwareVersionNumber;
            // Version defines == and > by component values, so equal versions count as a repair.
            bool isSameVersion = manifestVersion == enumeratedDevice.DeviceInfo.FirmwareVersionNumber;
            // A downgrade is any case where the manifest version is lower than the device's
            // current version.
            _isDowngrade = !isUpgrade && !isSameVersion;

            // Determine what type of update is taking place
            string updateType = isUpgrade? "An Upgrade" : isSameVersion? "A Repair" : "A Downgrade";

            // Display the update request in yellow
            _console.SetForegroundColor(ConsoleColor.Yellow);
            _console.WriteLine(string.Format("NoahLINK Wireless Firmware version : {0}  ({1})", enumeratedDevice.DeviceInfo.FirmwareVersionNumber, enumeratedDevice.DeviceInfo.FirmwareVersion));
            DisplayDeviceInfo(enumeratedDevice);
            _console.WriteLine(string.Format("UPD manifest Firmware version      : {0}", manifestVersion));
            _console.WriteLine("This update will be                : " + updateType.ToUpperInvariant());
            _console.WriteLine();

            // Check to see if we should skip confirmation
            if (!_suppressPrompt)
            {
                // Doesnt skip, so ask for confirmation
                _console.Write("Do you wish to proceed (Y/N) ? ");

                // Reset colors and get confirmation
                _console.ResetColor();
                // Console.ReadKey is called directly, so this prompt needs an interactive console
                // even when styling is suppressed. Only the Y key proceeds, and any other key
                // aborts.
                ConsoleKey selectionKey = Console.ReadKey().Key;
                _console.WriteLine();

                // If they didnt choose Yes, then cancel
                if (selectionKey != ConsoleKey.Y)
                {
                    _console.WriteLine("Update aborted!");
                    return;
                }
            }

            // Force a downgrade
            (enumeratedDevice.DeviceInfo.Firmware as Firmware).AllowDowngrade = true;

            // Absorb cancel keypress just in case
            _console.SetCancelKeyPress((sender, args) => args.Cancel = true);

            // Start the update
            try
            {
                _console.WriteLine();
                _console.SetForegroundColor(ConsoleColor.Red);
                _console.WriteLine("Updating NoahLINK Wireless Firmware. DO NOT INTERRUPT!");
                _console.WriteLine();
                _console.SetForegroundColor(ConsoleColor.White);

                // Hide the cursor
                _console.SetCursorVisible(false);

                // Do the firmware update (downgrade)
                enumeratedDevice.DeviceInfo.Firmware.DoUpdate(updateManifest, UpdateCallback);
                _console.WriteLine();
                _console.WriteLine("New Firmware:");
                DisplayDeviceInfo(enumeratedDevice);
                _console.WriteLine(string.Format("NoahLINK Wireless Firmware version : {0}  ({1})", enumeratedDevice.DeviceInfo.FirmwareVersionNumber, enumeratedDevice.DeviceInfo.FirmwareVersion));
            }
            finally
            {
                // The finally block restores colour and cursor even if DoUpdate throws.
                _console.WriteLine();
                _console.WriteLine();
                _console.ResetColor();

                // Show the cursor
                _console.SetCursorVisible(true);
            }
        }

        /// <summary>
        /// Displays discovered device information.
        /// </summary>
        private void DisplayDeviceInfo(IEnumeratedDevice enumeratedDevice)
        {
            // Callers print the firmware version themselves around this line, so the version and
            // serial appear in different orders before and after the update.
            _console.WriteLine("NoahLINK Wireless Serial Number    : " + enumeratedDevice.DeviceInfo.SerialNumber);
        }

        /// <summary>
        /// Event handling delegate for status from Update logic.
        /// </summary>
        private void UpdateCallback(int percentage, int statusCode)
        {
            // If IO is permitted
            if (_hasIoPermission)
            {
                // Show percentage complete
                ProgressBar.ShowProgressBar(percentage, 30, true);
            }
            else
            {
                // Just give a percentage under a dumb console
                _console.WriteLine(string.Format("{0}% completed", percentage));
            }

            // Non-simple status?
            if (statusCode != 0)
            {
                // The progress bar rewrites its own line with '\r', so two newlines are needed to
                // move final messages below it.
                _console.WriteLine();
                _console.WriteLine();
                _console.ResetColor();
            }

            // Success?
            if (statusCode == 1)
            {
                _console.WriteLine("Done!");
            }
            // Failure?
            else if (statusCode < 0)
            {
                _console.SetForegroundColor(ConsoleColor.Red);
                _console.WriteLine("Error!");
            }
        }
    }
}
