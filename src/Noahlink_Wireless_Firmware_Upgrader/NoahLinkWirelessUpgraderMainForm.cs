/*
 * Finds firmware update files next to the executable, enumerates wireless devices through two
 * libraries (Nibelung.CPD rows become CPD-1, Syvonor.CPD rows become CPD-2), lists them as
 * checkable rows and writes the newest firmware onto the checked ones. OnLoad fills the devices
 * and devices2 arrays and starts Initialize on a worker thread. Initialize picks the newest .upd
 * and .img files by the digits in their names, rescans, and hands both arrays to UpdateList, which
 * runs on the UI thread through Invoke. btnUpgrade_Click walks both arrays and matches each device
 * to a checked row by serial with ShouldUpdate or ShouldUpdate2, leaving that row's index in
 * currentNLD for the progress callbacks and the UpdateNL helpers. disableEvents, set during
 * upgrades and downgrades, stops WndProc and the selection handler from reacting, and a single -s
 * argument makes the constructor run load, scan and upgrade itself and report failure through
 * exitCode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Nibelung.CPD;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    public partial class NoahLinkWirelessUpgraderMainForm : Form
    {

        #region version 3.7.0 additions imports and methods
        // Declare a GUID for all USB device
        private static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        // Constants defined in Dbt.h
        public const int DbtDevicearrival = 0x8000; // system detected a new device
        public const int DbtDeviceremovecomplete = 0x8004; // device is gone
        public const int WmDevicechange = 0x0219; // device change event
        /// <summary>
        /// Device-type tag written into the filter's DeviceType field, so Windows reads the filter
        /// as a device-interface filter keyed by ClassGuid.
        /// </summary>
        private const int DbtDevtypDeviceinterface = 5;
        /// <summary>
        /// Language id that starts at 1033 and is replaced by the LanguageID value of NLW.ini when
        /// the constructor finds and parses that file. GetText looks up by the thread culture and
        /// its own literal 1033 fallback, not by this field.
        /// </summary>
        public static int LCID = 1033;

        // Store for the notification Handle
        private static IntPtr notificationHandle;

        /// <summary>
        /// Returns the embedded resource text for TextID in the current thread culture's language,
        /// and stores that LCID in LocaleResourceReader.DefaultLanguageID, so the reader's default
        /// follows the culture on each call. If the first lookup throws, the lookup is repeated for
        /// language 1033 and that result is returned; an exception from the second lookup reaches
        /// the caller.
        /// </summary>
        public static string GetText(string TextID)
        {
            LocaleResourceReader.DefaultLanguageID = Thread.CurrentThread.CurrentCulture.LCID;

            string desc = "";
            try
            {
                desc = LocaleResourceReader.GetEmbeddedResource(TextID, LocaleResourceReader.DefaultLanguageID, Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                // The caught exception is discarded; only the 1033 text comes back.
                return LocaleResourceReader.GetEmbeddedResource(TextID, 1033, Assembly.GetExecutingAssembly());
            }
            return desc;
        }

        /// <summary>
        /// Registers the given window for WM_DEVICECHANGE messages about USB device interfaces,
        /// which WndProc handles. The filter is built as a managed struct, sized, copied into
        /// unmanaged memory and passed with flags 0, which names the recipient as a window handle.
        /// The returned handle goes into the static notificationHandle, so a second call replaces
        /// the first handle.
        /// </summary>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            // The filter asks for interface notifications of the class in
            // GuidDevinterfaceUSBDevice; Reserved and Name stay zero.
            DevBroadcastDeviceinterface dbi = new DevBroadcastDeviceinterface
            {
                DeviceType = DbtDevtypDeviceinterface,
                Reserved = 0,
                ClassGuid = GuidDevinterfaceUSBDevice,
                Name = 0
            };

            // Size has to hold the marshaled size of the whole struct before the copy, because
            // Windows reads the filter's length from this first field.
            dbi.Size = Marshal.SizeOf(dbi);
            IntPtr buffer = Marshal.AllocHGlobal(dbi.Size);

            Marshal.StructureToPtr(dbi, buffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
        }

        /// <summary>
        /// Ends the notifications registered by RegisterUsbDeviceNotification with the stored
        /// handle; before any registration that handle is IntPtr.Zero.
        /// </summary>
        public static void UnregisterUsbDeviceNotification()
        {
            UnregisterDeviceNotification(notificationHandle);
        }

        /// <summary>
        /// Managed copy of the Win32 DEV_BROADCAST_DEVICEINTERFACE header. A struct marshals with
        /// sequential layout by default, so the fields must stay in this native order. Name takes
        /// the place of the first character of the variable-length name, which a filter leaves
        /// empty.
        /// </summary>
        private struct DevBroadcastDeviceinterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }
        #endregion

        #region additions 3.6.0

        // DLL Import so that the .NET program can receive USB device notifications

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        /// <summary>
        /// Releases a handle returned by RegisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Index of the list row the current upgrade acts on. ShouldUpdate and ShouldUpdate2 reset
        /// it to -1 and count it up to the row they stop at; UpdateNLProgress, UpdateNLStatus and
        /// UpdateNLFirmware read the row at this index. It is static, so all instances of the form
        /// share it.
        /// </summary>
        private static int currentNLD = -1;

        /// <summary>
        /// Set by UpdateCallback2 when a CPD-2 update reports a negative status. The finally block
        /// of btnUpgrade_Click clears it and skips the rescan, so the error status stays on the
        /// row.
        /// </summary>
        private bool errorDuringUpgrade = false;

        #endregion
        #region members
        /// <summary>
        /// Caption for the message boxes shown by ShowMsg and btnDowngrade_Click.
        /// </summary>
        private string caption = "Noahlink Wireless Upgrader";
        /// <summary>
        /// Full path of the .upd file with the highest version key, chosen in Initialize and
        /// flashed onto CPD-1 devices.
        /// </summary>
        private string FirmwareFile = "";
        /// <summary>
        /// Full path of the .img file with the highest version key, flashed onto CPD-2 devices.
        /// </summary>
        private string FirmwareFile2 = "";
        /// <summary>
        /// Dotted CPD-1 version, given the same text as LatestFMfileVersion. OnItemChecked compares
        /// row versions with it and btnAbout_Click shows it.
        /// </summary>
        private string FirmwareVersion = "";
        private string FirmwareVersion2 = "";
        /// <summary>
        /// Dotted version built from the highest .upd key, e.g. 312 gives "3.12". Rows are compared
        /// with it through NoahLinkDevice.CheckVersion.
        /// </summary>
        private string LatestFMfileVersion = "";
        /// <summary>
        /// Dotted version built from the highest .img key, in the same way as LatestFMfileVersion.
        /// </summary>
        private string LatestFMfileVersion2 = "";
        /// <summary>
        /// Holds a full file path, not a version string: the .img file with the lowest key, which
        /// btnDowngrade_Click flashes onto a CPD-2 device. With only one .img file it equals
        /// FirmwareFile2.
        /// </summary>
        private string PreviousFMfileVersion2 = "";
        /// <summary>
        /// File version of the Nibelung.CPD DLL found next to the executable, or "N/A" when the DLL
        /// scan throws. It is shown by About.
        /// </summary>
        private string nblVersion = "";
        /// <summary>
        /// File version of the Syvonor.CPD DLL; it stays empty when that DLL is not found.
        /// </summary>
        private string nbl2Version = "";
        /// <summary>
        /// Version of this assembly, read in the constructor.
        /// </summary>
        private string nlwVersion = "";
        /// <summary>
        /// Thread running Initialize. Each scan (OnLoad, btnScan_Click, USB arrival or removal)
        /// replaces it with a new thread without waiting for the previous one. SelectAll and the
        /// silent loop wait on whichever thread it holds at that moment.
        /// </summary>
        private Thread demoThread = null;
        /// <summary>
        /// True when the program was started with the single argument -s. Message boxes are then
        /// only logged, and both kinds of update run without a progress callback.
        /// </summary>
        private bool silent = false;
        /// <summary>
        /// True while btnUpgrade_Click or btnDowngrade_Click runs. WndProc then ignores device
        /// changes and LstSelectedIndexChanged does nothing, and the silent loop in the constructor
        /// waits for it to go back to false.
        /// </summary>
        private bool disableEvents = false;
        /// <summary>
        /// Form title after localization, captured in OnLoad. UpdateTitle builds the status strip
        /// text from it.
        /// </summary>
        private string OrigTitle = "";
        /// <summary>
        /// Message of the latest update failure. An empty value at the end of a silent run gives
        /// exit code 0 and any text gives 1. The callbacks show it in the row status and then clear
        /// it.
        /// </summary>
        private string cachedError = "";
        /// <summary>
        /// While true, UpdateCallback2 draws progress. It is set true before each CPD-2 update and
        /// set false by a negative status, so later progress calls cannot cover the error.
        /// </summary>
        private bool continueUpdateCalback = true;
        #endregion

        #region "Constructor & Init"
        /*C* ******************************************
        *   Constructor.
        */
        public NoahLinkWirelessUpgraderMainForm(out int exitCode)
        {
            // exitCode is set first so it has a value when the silent block is skipped; the
            // interactive path leaves it at 0.
            exitCode = 0;
            if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Start");
            // Creates the controls and wires their events, including Load to the two-argument
            // OnLoad handler.
            InitializeComponent();

            // Replaces the designer's FixedSingle border with FixedDialog.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // These button texts come from GetText here; the other labels are localized in OnLoad.
            btnDowngrade.Text = GetText("Downgrade");
            btnDeviceInfo.Text = GetText("NLWInfo5");
            btnAbout.Text = GetText("About");
            btnClose.Text = GetText("btnClose");

            #region addition 3.6.0 register for device add / remove notification
            // Reading Handle creates the window if it does not exist yet, so WM_DEVICECHANGE
            // messages can arrive from this point on, before the form is shown.
            RegisterUsbDeviceNotification(Handle);
            #endregion
            // Element 0 is the executable path, so this matches exactly one argument equal to -s.
            // Any other argument list runs the interactive form.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length == 2 && args[1] == "-s")
            {
                silent = true;
            }

            // NLW.ini is looked up in three places and the first one that exists is read: under
            // the common application data folder, then in the machine-level TEMP folder, then in
            // the Default profile's temp folder on the system drive.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Privevex\\Noah\\NLW.ini";
            if (!File.Exists(appData))
            {
                appData = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) + "\\NLW.ini";
            }
            if (!File.Exists(appData))
            {
                // GetPathRoot gives the drive root of the system folder, e.g. C:\Windows\system32\
                // becomes C:\, and the Default profile path is appended to it.
                appData = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + "Users\\Default\\AppData\\Local\\Temp\\NLW.ini";
            }
            if (File.Exists(appData))
            {
                try
                {
                    if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm:  IniFile found. {0}", appData);
                    IniFile ini = new IniFile(appData);
                    // A missing or non-numeric LanguageID throws; the error is logged and LCID
                    // keeps its value.
                    LCID = Convert.ToInt32(ini.Read("LanguageID", "Settings"));
                }
                catch (Exception ex)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Error handling INIFile {0}", ex);
                }
            }

            try
            {
                // The folder of the executing assembly is searched for DLLs only to read the file
                // versions of the two device libraries for the About box.
                string[] files = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll");
                foreach (string file in files)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: {0}", file));
                    // "Nibelung.CPD" does not occur inside "Syvonor.CPD", so each DLL sets only
                    // its own version.
                    if (file.IndexOf("Nibelung.CPD") >= 0)
                    {
                        FileVersionInfo fi = FileVersionInfo.GetVersionInfo(file);
                        nblVersion = fi.FileVersion;
                        if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Found Nibelung.CPD {0} ", nblVersion);
                    }
                    if (file.IndexOf("Syvonor.CPD") >= 0)
                    {
                        FileVersionInfo fi = FileVersionInfo.GetVersionInfo(file);
                        nbl2Version = fi.FileVersion;
                        if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Found Syvonor.CPD {0} ", nbl2Version);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: {0}", ex);
                // Only nblVersion is marked N/A; nbl2Version keeps whatever the loop had set
                // before the failure.
                nblVersion = "N/A";
            }
            nlwVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Version {0} ", nlwVersion);
            // In silent mode the whole upgrade runs inside the constructor while the form stays
            // hidden.
            if (silent)
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Running silent.");
                this.Visible = false;
                // This one-argument OnLoad is Form's protected method. It raises Load, which runs
                // the OnLoad(object, EventArgs) handler that enumerates devices and starts the
                // Initialize thread.
                OnLoad(null);
                // Initialize has to finish first, because it sets FirmwareFile, FirmwareFile2 and
                // the list rows that ShouldUpdate checks.
                SelectAll();
                // btnUpgrade_Click reads neither argument, so null is passed for both; in silent
                // mode it skips its confirmation box.
                btnUpgrade_Click(null, null);
                // btnUpgrade_Click returns at its first await (a CPD-2 update). Its rest, and the
                // rescan it ends with, run on this thread's messages, pumped here until both end.
                while (disableEvents || demoThread.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: end. {0} ", cachedError);
                // Any failure message cached by an update gives exit code 1.
                if (cachedError == "")
                    exitCode = 0;
                else
                    exitCode = 1;
                Close();
            }
        }

        /// <summary>
        /// Called only from the silent branch of the constructor, after OnLoad has started
        /// demoThread.
        /// </summary>
        private void SelectAll()
        {
            // Blocks until the Initialize thread started by OnLoad returns, so the silent upgrade
            // sees the parsed firmware files and the filled list. That thread Invokes onto this
            // one, so messages are pumped while waiting (a bare Join waits forever under Mono).
            while (!demoThread.Join(10))
            {
                Application.DoEvents();
            }
        }
        /*C* ********************************************
        * Inits NUpgrader after MainForm was loaded.
        * Scans for Noah Link-Wireless Device, and updates GUI.
        *
        * @param parent parent form.
        */
        private void Initialize(Form parent)
        {
            // Runs on a worker thread started by OnLoad, btnScan_Click or the USB handlers, so
            // every control change goes through the Invoke-aware helpers. It disables the buttons,
            // picks the newest firmware files, rescans both libraries and passes the result to
            // UpdateList. Device Info is re-enabled only when the method reaches its end.
            Cursor.Current = Cursors.WaitCursor;
            if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: Start");
            UpdateTitle(" - " + GetText("txtScanning1"));
            EnableUpgradeButton(false);
            EnableScanButton(false);
            EnableDeviceButton(false);
            Exception ex = null;
            // Firmware files are taken from the top level of the folder that holds the executing
            // assembly.
            string directoryPath = Assembly.GetExecutingAssembly().Location;
            directoryPath = Path.GetDirectoryName(directoryPath);
            IEnumerable<string> fileInDirectory;
            try
            {
                // EndsWith with Ordinal compares case-sensitively, so only lower-case .upd and
                // .img extensions are picked up.
                fileInDirectory = Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.TopDirectoryOnly).Where(s => s.EndsWith(".upd", StringComparison.Ordinal) || s.EndsWith(".img", StringComparison.Ordinal));
            }
            catch (Exception e)
            {
                if (AppLogger.IsDebugEnabled)
                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: Exception when operation on UpdateFile Dictionary {0}", e);
                ShowMsg(GetText("Msg2"));
                UpdateTitle(" - " + GetText("Status1"));
                EnableScanButton(false);
                return;
            }
            // With no candidate files, Msg2 is shown and the scan button stays disabled.
            if (fileInDirectory == null || !fileInDirectory.Any())
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: No Firmware update files found.  ");
                ShowMsg(GetText("Msg2"));
                UpdateTitle(" - " + GetText("Status1"));
                EnableScanButton(false);
                return;
            }
            string[] files = fileInDirectory.ToArray();
            if (files.Length == 0)
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: No updatefiles found.");
                ShowMsg(GetText("Msg1"));
                UpdateTitle(" - " + GetText("Status1"));
                EnableScanButton(true);
                return;
            }
            try
            {
                // Each file goes into one of two sorted maps keyed by the digits of its name: .img
                // files for CPD-2, all others for CPD-1. The last key is then the newest version
                // and the first the oldest. Two files of one kind with the same digits make Add
                // throw, which the catch below reports as Msg2.
                var cpd1FWfileVersions = new SortedDictionary<long, string>();
                var cpd2FWfileVersions = new SortedDictionary<long, string>();

                foreach (var file in files)
                {
                    // A name such as NLW_3_12.upd gives the key 312; names without digits give 0
                    // and are left out.
                    var fileVersion = ToNumber(file);
                    if (fileVersion > 0)
                    {
                        if (file.EndsWith(".img"))
                        {
                            cpd2FWfileVersions.Add(fileVersion, file);
                        }
                        else
                        {
                            cpd1FWfileVersions.Add(fileVersion, file);
                        }
                    }
                }

                // Keys.Last throws on an empty map, so at least one numbered .upd file and one
                // numbered .img file are needed. Otherwise the catch shows Msg2 and no devices are
                // scanned.
                long lastKey = cpd1FWfileVersions.Keys.Last();
                cpd1FWfileVersions.TryGetValue(lastKey, out FirmwareFile);
                LatestFMfileVersion = string.Format("{0}", lastKey);
                // A dot goes before the last two digits: 312 becomes "3.12" and 1203 becomes
                // "12.03". A one-digit key such as 5 makes Insert throw, which the catch reports
                // as Msg2.
                LatestFMfileVersion = LatestFMfileVersion.Insert(LatestFMfileVersion.Length - 2, ".");
                FirmwareVersion = LatestFMfileVersion;

                lastKey = cpd2FWfileVersions.Keys.Last();
                cpd2FWfileVersions.TryGetValue(lastKey, out FirmwareFile2);
                LatestFMfileVersion2 = string.Format("{0}", lastKey);
                LatestFMfileVersion2 = LatestFMfileVersion2.Insert(LatestFMfileVersion2.Length - 2, ".");
                FirmwareVersion2 = LatestFMfileVersion2;

                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: Latest Firmware version CPD-1 {0} CPD-2 {1}.", FirmwareVersion, FirmwareVersion2);

                // The lowest .img key names the file that btnDowngrade_Click uses for CPD-2
                // devices.
                var firstkey = cpd2FWfileVersions.Keys.First();
                cpd2FWfileVersions.TryGetValue(firstkey, out PreviousFMfileVersion2);
            }
            catch (Exception ex1)
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: Exception when operation on UpdateFile Dictionary {0}", ex1);
                ShowMsg(GetText("Msg2"));
                UpdateTitle(" - " + GetText("Status1"));
                EnableScanButton(true);
                return;
            }

            // Each scan returns -1 on failure and writes devices or devices2. The second call
            // assigns ex again, so the check below sees the Syvonor scan's exception.
            int count = ScanForDevices(out ex);
            count += ScanForDevices2(out ex);
            // UpdateList runs on the UI thread through Invoke; this thread waits until the list is
            // rebuilt.
            UpdateList(devices, devices2);

            UpdateTitle(" - " + GetText("Title2") + " NLW1 " + LatestFMfileVersion + " & NLW2 " + FirmwareVersion2);
            // An exception during enumeration shows Msg3; finding no devices is only logged.
            if (ex != null)
            {/* Exception was thrown while trying to enumerate device(s). */
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.Initialize: Exception in Device Scanning : {0}", ex);
                ShowMsg(GetText("Msg3"));
            }
            else if (count <= 0)
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.Initialize: No Noahlink Wireless Found");
            }

            Cursor.Current = Cursors.Default;
            EnableDeviceButton(true);
        }

        /// <summary>
        /// Shows text in a message box on the UI thread, using Invoke when called from a worker
        /// thread; Invoke blocks that thread until the box is closed. In silent mode the text is
        /// logged and nothing is shown.
        /// </summary>
        private void ShowMsg(string text)
        {
            if (silent)
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.ShowMsg: {0}", text);
                return;
            }
            if (InvokeRequired)
            {
                ShowMsgCallback method = ShowMsg;
                Invoke(method, new object[] { text });
            }
            else
            {
                if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.ShowMsg: {0}", text);
                MessageBox.Show(text, caption);
            }
        }

        /// <summary>
        /// Delegate types used to call these helpers again on the UI thread through Control.Invoke.
        /// </summary>
        private delegate void ShowMsgCallback(string text);

        private delegate void EnableScanButtonCallback(bool enable);

        private delegate void EnableDeviceButtonCallback(bool enable);

        /// <summary>
        /// Enables or disables the scan button, switching to the UI thread when called from
        /// Initialize's worker thread.
        /// </summary>
        private void EnableScanButton(bool enable)
        {
            if (btnScan.InvokeRequired)
            {
                EnableScanButtonCallback method = EnableScanButton;
                Invoke(method, new object[] { enable });
            }
            else
            {
                btnScan.Enabled = enable;
            }
        }

        private void EnableDeviceButton(bool enable)
        {
            if (btnDeviceInfo.InvokeRequired)
            {
                EnableDeviceButtonCallback method = EnableDeviceButton;
                Invoke(method, new object[] { enable });
            }
            else
            {
                btnDeviceInfo.Enabled = enable;
            }
        }

        private delegate void EnableUpgradeButtonCallback(bool enable);

        /// <summary>
        /// Uses the same marshaling as EnableScanButton for the upgrade button. btnUpgrade_Click
        /// calls it from the UI thread, Initialize from its worker.
        /// </summary>
        private void EnableUpgradeButton(bool enable)
        {
            if (btnUpgrade.InvokeRequired)
            {
                EnableUpgradeButtonCallback method = EnableUpgradeButton;
                Invoke(method, new object[] { enable });
            }
            else
            {
                btnUpgrade.Enabled = enable;
            }
        }

        private delegate void UpdateTitleCallback(string text);
        private delegate void UpdateListCallback(Nibelung.CPD.IEnumeratedDevice[] devices, Syvonor.CPD.IEnumeratedDevice[] devices2);
        private delegate void CheckAndUpdateListCallback();

        /// <summary>
        /// Sets the status strip label ts to OrigTitle followed by the assembly version, on the UI
        /// thread.
        /// </summary>
        private void UpdateTitle(string text)
        {
            if (InvokeRequired)
            {
                UpdateTitleCallback method = UpdateTitle;
                Invoke(method, new object[] { text });
            }
            else
            {
                ts.Text = OrigTitle + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /*C* ***********************************************
        * Updates the NL List (in Scan Areay) with
        * new list of devices.
        *
        * @param devices
        */
        private void UpdateList(Nibelung.CPD.IEnumeratedDevice[] devices, Syvonor.CPD.IEnumeratedDevice[] devices2)
        {
            // Rebuilds the checked list from both device arrays. Each row is a NoahLinkDevice
            // whose check state comes from CheckVersion against the newest file version of its
            // type. Devices whose info or serial cannot be read are logged and left out.
            // Afterwards the upgrade button is enabled when a row comes out Checked, and the scan
            // button is enabled again.
            if (nlwsLst.InvokeRequired)
            {
                UpdateListCallback method = UpdateList;
                Invoke(method, new object[] { devices, devices2 });
            }
            else
            {
                // Clearing first means each call replaces all rows, so a row index, and currentNLD
                // with it, holds only until the next rebuild.
                nlwsLst.Items.Clear();

                if (devices == null && devices2 == null) return;

                foreach (IEnumeratedDevice iep in devices)
                {
                    // Nibelung devices reported as AlreadyConnected get no row.
                    if (iep.AvailableReason != AvailableReason.AlreadyConnected)
                    {
                        try
                        {
                            IDeviceInfo info = iep.DeviceInfo;
                            if (info.IsElectronicLabelAvailable)
                            {
                                // A unit labelled cpd-2 is listed only through the Syvonor loop,
                                // and that loop skips cpd-1, so a device seen by both libraries
                                // gets one row. Devices without an electronic label are never
                                // listed.
                                if (info.ElectronicLabel.Model.ToLower(CultureInfo.InvariantCulture) != "cpd-2")
                                {
                                    NoahLinkDevice nldev = new NoahLinkDevice();
                                    nldev.DeviceInfo = info;
                                    nldev.FMversion = info.FirmwareVersionNumber.ToString();
                                    nldev.NrfVersion = info.NrfVersion.ToString();
                                    // SerialNumber is a string; a value that does not parse as
                                    // UInt32 throws, and the catch drops that device.
                                    nldev.Serial = Convert.ToUInt32(info.SerialNumber);
                                    nldev.ElecLabel = (ElectronicLabelCollection)info.ElectronicLabel;
                                    nldev.Type = CPDType.CPD1;
                                    // Add with a check state raises ItemCheck, so OnItemChecked
                                    // also runs for each added row.
                                    nlwsLst.Items.Add(nldev, (nldev.CheckVersion(LatestFMfileVersion)));
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: CPD1 Serial {0} FirmwareVersionNumber {1} NrfVersion {2} Detailed Version {3}", nldev.Serial, nldev.FMversion, nldev.NrfVersion, info.DetailedVersion);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: Exception when accessing device. {0}", ex);
                        }
                    }
                }
                foreach (Syvonor.CPD.IEnumeratedDevice iep in devices2)
                {
                    try
                    {
                        // Result blocks the UI thread until the async info call completes; a
                        // failure arrives wrapped in AggregateException and is logged by the
                        // catch.
                        Syvonor.CPD.IDeviceInfo info = iep.DeviceInfoAsync().Result;
                        if (info != null)
                        {
                            if (info.IsElectronicLabelAvailable)
                            {
                                if (info.ElectronicLabel.Model.ToLower(CultureInfo.InvariantCulture) != "cpd-1")
                                {
                                    NoahLinkDevice nldev = new NoahLinkDevice();
                                    nldev.DeviceInfo2 = info;
                                    nldev.FMversion = info.FirmwareVersionNumber.ToString();
                                    nldev.NrfVersion = info.NrfVersion.ToString();
                                    nldev.Serial = Convert.ToUInt32(info.SerialNumber);
                                    nldev.ElecLabel2 = (Syvonor.CPD.ElectronicLabelCollection)info.ElectronicLabel;
                                    nldev.Type = CPDType.CPD2;
                                    // The enumerated device is kept on the row so
                                    // btnDowngrade_Click can flash it later.
                                    nldev.Device = iep;
                                    nlwsLst.Items.Add(nldev, (nldev.CheckVersion(LatestFMfileVersion2)));
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: CDP2 Serial {0} FirmwareVersionNumber {1} NrfVersion {2} Detailed Version {3}", nldev.Serial, nldev.FMversion, nldev.NrfVersion, info.DetailedVersion);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: Exception when accessing device. {0}", ex);
                    }
                }
                // Mono paints an added row before its check state is set: repainted here, so the
                // last row does not look unchecked while it is checked.
                nlwsLst.Refresh();
                // The loop stops at the first row whose version check is Checked. Rows before it
                // are also tested for a mismatch between NrfVersion and FMversion, which is only
                // logged.
                if (nlwsLst.Items.Count > 0)
                {
                    EnableUpgradeButton(false);
                    foreach (NoahLinkDevice cpd in nlwsLst.Items)
                    {
                        if ((cpd.Type == CPDType.CPD1 && cpd.CheckVersion(LatestFMfileVersion) == CheckState.Checked)
                            || (cpd.Type == CPDType.CPD2 && cpd.CheckVersion(LatestFMfileVersion2) == CheckState.Checked))
                        {
                            EnableUpgradeButton(true);
                            break;
                        }
                        if (cpd.NrfVersion != cpd.FMversion)
                        {
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: Difference between NrfVersion and FirmwareVersion detected. Serial {0}", cpd.Serial);
                        }
                    }
                }

                EnableScanButton(true);
            }
        }
        #endregion

        #region "Buttonpress"
        /* ********************************************************
        * Extracts a number from file name.
        *
        * @param s string to extract.
        */
        private long ToNumber(string s)
        {
            // Builds a number from every digit in the file-name part of a path. E.g.
            // C:\fw\NLW_3_12.upd is cut to \NLW_3_12.upd, its digits 3, 1 and 2 are joined, and
            // 312 is returned. It returns 0 when there are no digits or when a step throws, such
            // as for a path without a separator or for more digits than Int32 holds. Initialize
            // skips files whose key is 0.
            long returnValue = 0;
            StringBuilder builder = new StringBuilder();

            try
            {
                // Cutting at the last path separator keeps digits in folder names out of the key.
                s = s.Substring(s.LastIndexOf(Path.DirectorySeparatorChar), s.Length - s.LastIndexOf(Path.DirectorySeparatorChar));
                // Append all digits in the string into the builder:
                foreach (var i in s)
                {
                    if (Char.IsNumber(i))
                        builder.Append(i);
                }

                if (builder.Length != 0)
                {
                    returnValue = Convert.ToInt32(builder.ToString());
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("NoahLinkWirelessUpgraderMainForm.ToNumber: ", ex);
            }
            return returnValue;
        }

        /* ***********************************************
        * The member function ScanForDevices attempts to
        * enumerate all available devices.
        *
        * @param error returns any exception that occurs.
        * @return count of found devices on success, -1 otherwise.
        */
        private int ScanForDevices(out Exception error)
        {
            // Enumerates Nibelung devices synchronously and stores them in devices. Returns their
            // count, or -1 with the exception in error; on failure devices keeps its previous
            // array.
            error = null;
            int result = -1;
            try
            {
                DeviceEnumerator devEnumerator = new DeviceEnumerator();
                devices = devEnumerator.EnumerateAllDevices(true);
                result = devices.Length;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            return result;
        }

        /* ***********************************************
        * The member function ScanForDevices attempts to
        * enumerate all available devices.
        *
        * @param error returns any exception that occurs.
        * @return count of found devices on success, -1 otherwise.
        */
        private int ScanForDevices2(out Exception error)
        {
            // Works like ScanForDevices for the Syvonor library, blocking on its async enumeration
            // with a token that never cancels; the array goes to devices2.
            error = null;
            int result = -1;
            try
            {
                Syvonor.CPD.DeviceEnumerator devEnumerator = new Syvonor.CPD.DeviceEnumerator();
                CancellationToken cancellationToken = default(CancellationToken);
                devices2 = devEnumerator.EnumerateAllDevicesAsync(cancellationToken).GetAwaiter().GetResult();
                result = devices2.Length;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            return result;
        }

        /** ***
        * Btnclose_Click
        */
        private void btnClose_Click(object sender, EventArgs e)
        {
            // UseWaitCursor is set while a CPD-2 upgrade or downgrade runs, so Close is refused
            // then; OnFormClosing applies the same rule to the other ways of closing.
            if (UseWaitCursor) return;
            Close();
        }

        /* ************************************************************
        * Reacts on Noahlink Wireless update choice. Tries to update
        * _all_ found / selected Noah Link Wireless devices.
        *
        */
        private async void btnUpgrade_Click(object sender, EventArgs e)
        {
            // Flashes the newest firmware onto each device whose row passes ShouldUpdate or
            // ShouldUpdate2: CPD-1 devices first and synchronously, then CPD-2 devices with
            // awaited async updates. As an async void method it returns to its caller at the first
            // await, and the rest, including the finally block and its rescan, continues later on
            // the UI thread's message loop. An error on one device is logged and the run goes on
            // with the next device.
            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Starting upgrade");
            // Set before the confirmation box, so device-change messages and selection changes are
            // ignored for the whole run. The cancel path and the finally block reset it.
            disableEvents = true;
            if (!silent)
            {
                if (System.Windows.Forms.MessageBox.Show(GetText("WarningUpgrade"), GetText("ProgramName"),
                    System.Windows.Forms.MessageBoxButtons.OKCancel,
                    System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Cancel)
                {
                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Upgrade was cancelled.");
                    disableEvents = false;
                    return;
                }
            }
            try
            {
                EnableScanButton(false);
                EnableUpgradeButton(false);
                EnableDeviceButton(false);
                btnAbout.Enabled = false;
                btnDeviceInfo.Enabled = false;
                Cursor.Current = Cursors.WaitCursor;
                // Every click adds another handler that cancels Ctrl+C termination of the console.
                Console.CancelKeyPress += (sender1, args) => { args.Cancel = true; };

                foreach (IEnumeratedDevice enumeratedDevice in devices)
                {
                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Enumerate CPD-1 Devices.");
                    // ShouldUpdate also moves currentNLD to the device's row, which the callbacks
                    // below write progress and status into.
                    if (ShouldUpdate(enumeratedDevice))
                    {
                        try
                        {
                            currentEnumeratedDevice = enumeratedDevice;
                            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: CPD-1 DoUpdate start. Device - FirmwareVersion {0} NrfVersion {1} File {2} Serial {3}", currentEnumeratedDevice.DeviceInfo.FirmwareVersion, currentEnumeratedDevice.DeviceInfo.NrfVersion, FirmwareFile, currentEnumeratedDevice.DeviceInfo.SerialNumber);
                            // DoUpdate blocks until this device is done; silent runs pass no
                            // progress callback.
                            if (silent)
                                enumeratedDevice.DeviceInfo.Firmware.DoUpdate(FirmwareFile, null);
                            else
                                enumeratedDevice.DeviceInfo.Firmware.DoUpdate(FirmwareFile, UpdateCallback);
                            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Do Update end.");
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: err ", ex);
                            if (ex.InnerException != null)
                            {
                                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: inner message {0}", ex.InnerException.Message);
                            }
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", ex.Message);
                            // The error text goes into the row at currentNLD, the row that
                            // ShouldUpdate stopped on.
                            UpdateNLStatus(GetText("Status2") + " - " + ex.Message);
                            currentEnumeratedDevice = null;
                            cachedError = ex.Message;
                        }
                    }
                }
                // A local copy of the array is iterated, so a rescan that replaces the devices2
                // field while an update is awaited does not change the loop.
                Syvonor.CPD.IEnumeratedDevice[] devices2 = this.devices2;
                for (int i = 0; i < devices2.Length; i++)
                {
                    Syvonor.CPD.IEnumeratedDevice enumeratedDevice = devices2[i];
                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Enumerate CPD-2 Devices.");
                    if (ShouldUpdate2(enumeratedDevice))
                    {
                        try
                        {
                            Syvonor.CPD.IDeviceInfo deviceInfo = enumeratedDevice.DeviceInfoAsync().Result;
                            var fw = deviceInfo.Firmware;
                            currentEnumeratedDevice2 = enumeratedDevice;
                            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Do Update start2.");
                            // A missing .img file ends the CPD-2 loop, so no later device is tried
                            // either.
                            if (!File.Exists(FirmwareFile2)) break;

                            if (silent)
                            {
                                try
                                {
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: CPD-2 Before DoUpdateAsync. NLW2 with wait. Device - FirmwareVersion {0} NrfVersion {1} File {2} Serial {3}", deviceInfo.FirmwareVersion, deviceInfo.NrfVersion, FirmwareFile2, deviceInfo.SerialNumber);
                                    continueUpdateCalback = true;
                                    // Control returns to the caller here; in silent mode the
                                    // constructor's message loop runs the continuation.
                                    await fw.DoUpdateAsync(FirmwareFile2);
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: CPD-2 After DoUpdateAsync.");
                                }
                                catch (Exception exsilent)
                                {
                                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", exsilent.Message);
                                    cachedError = exsilent.Message;
                                }
                            }
                            else
                            {
                                try
                                {
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Before DoUpdateAsync. NLW2 with Callback.Device - FirmwareVersion {0} NrfVersion {1} File {2} Serial {3}", deviceInfo.FirmwareVersion, deviceInfo.NrfVersion, FirmwareFile2, deviceInfo.SerialNumber);
                                    continueUpdateCalback = true;
                                    // UseWaitCursor makes btnClose_Click and OnFormClosing refuse
                                    // to close the form until the finally block clears it.
                                    this.UseWaitCursor = true;
                                    Cursor.Current = Cursors.WaitCursor;
                                    await fw.DoUpdateAsync(FirmwareFile2, UpdateCallback2);
                                    AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: After DoUpdateAsync.");
                                }
                                catch (Exception exasync)
                                {
                                    // Errors from an interactive CPD-2 update are only logged
                                    // here; the row is marked through the callback's negative
                                    // status.
                                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", exasync.Message);
                                }
                            }

                            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: Do Update end2.");

                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: err2 ", ex);
                            if (ex.InnerException != null)
                            {
                                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: inner message {0}", ex.InnerException.Message);
                            }
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", ex.Message);
                            UpdateNLStatus(GetText("Status2") + " - " + ex.Message);
                            currentEnumeratedDevice = null;
                            cachedError = ex.Message;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: inner message {0}", ex.InnerException.Message);
                }
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", ex.Message);
                UpdateNLStatus(GetText("Status2") + " - " + ex.Message);
                currentEnumeratedDevice = null;
                cachedError = ex.Message;
            }
            finally
            {
                // Whether the run completed or failed, the controls are enabled again and the wait
                // cursor is cleared.
                disableEvents = false;
                EnableScanButton(true);
                EnableUpgradeButton(true);
                btnAbout.Enabled = true;
                EnableDeviceButton(true);
                this.UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
                // After a CPD-2 error the flag is cleared and no rescan happens, so the row keeps
                // its error status. Otherwise the UI thread sleeps 2 seconds and btnScan_Click
                // starts a new Initialize thread, which rebuilds the list.
                if (errorDuringUpgrade)
                {
                    errorDuringUpgrade = false;
                }
                else
                {
                    Thread.Sleep(2000);
                    btnScan_Click(null, null);
                }
            }
            AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: END");
        }

        /// <summary>
        /// Progress callback for interactive CPD-2 updates. Status 1 writes Status3 into the row
        /// and shows the latest version there. A negative status shows Status4 with the cached
        /// error, then clears that error and sets errorDuringUpgrade. Each non-negative status also
        /// writes Status6 and draws the progress bar while continueUpdateCalback is true. It
        /// completes synchronously, since it awaits nothing.
        /// </summary>
        private async Task UpdateCallback2(int percentage, int statusCode, CancellationToken cancellationToken)
        {
            if (statusCode == 1)
            {
                UpdateNLStatus(GetText("Status3"));
                UpdateNLFirmware();
                AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.UpdateCallback2: Finished upgrading");
            }
            if (statusCode < 0)
            {
                UpdateNLStatus(GetText("Status4") + " - " + cachedError);
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateCallback2: Error {0}", cachedError);
                // Later calls then skip the progress branch, so the error text stays visible.
                continueUpdateCalback = false;
                cachedError = "";
                errorDuringUpgrade = true;
            }
            else
            {
                if (continueUpdateCalback)
                {
                    UpdateNLStatus(GetText("Status6"));
                    ShowProgressBar(percentage);
                }
            }
        }

        /// <summary>
        /// Returns true when a CPD-1 row with the device's serial is checked and its CheckVersion
        /// result is not Indeterminate. currentNLD counts along with the loop, so it ends at the
        /// matching row, or at the last row (-1 for an empty list) when no row matches.
        /// </summary>
        private bool ShouldUpdate(IEnumeratedDevice enumeratedDevice)
        {
            currentNLD = -1;
            for (int i = 0; i < nlwsLst.Items.Count; i++)
            {
                currentNLD++;
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[i];
                if (nld.Type != CPDType.CPD2)
                {
                    // Serial is compared as text: the row's UInt32 is formatted in decimal and has
                    // to equal the device's SerialNumber string exactly.
                    if (Convert.ToString(nld.Serial) == enumeratedDevice.DeviceInfo.SerialNumber)
                    {
                        if (nld.CheckVersion(LatestFMfileVersion) == CheckState.Indeterminate || nlwsLst.GetItemChecked(i) == false)
                            return false;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches like ShouldUpdate, but for CPD-2 rows and with serials compared as numbers. The
        /// device's info is fetched synchronously for each CPD-2 row, and a null info returns false
        /// at once.
        /// </summary>
        private bool ShouldUpdate2(Syvonor.CPD.IEnumeratedDevice enumeratedDevice2)
        {
            currentNLD = -1;
            for (int i = 0; i < nlwsLst.Items.Count; i++)
            {
                currentNLD++;
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[i];
                if (nld.Type != CPDType.CPD1)
                {
                    Syvonor.CPD.IDeviceInfo deviceInfo = enumeratedDevice2.DeviceInfoAsync().Result;
                    if (deviceInfo == null) return false;
                    // Convert.ToUInt32 throws for a serial that does not fit. That exception
                    // reaches the outer catch of btnUpgrade_Click, which ends the CPD-2 loop.
                    UInt64 serial2 = Convert.ToUInt32(deviceInfo.SerialNumber);
                    if (nld.Serial == serial2)
                    {
                        if (nld.CheckVersion(LatestFMfileVersion2) == CheckState.Indeterminate || nlwsLst.GetItemChecked(i) == false)
                            return false;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a new Initialize thread and returns at once; demoThread is replaced without
        /// waiting for an earlier scan.
        /// </summary>
        private void btnScan_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            demoThread = new Thread(() => Initialize(this));
            demoThread.Start();
        }

        /// <summary>
        /// Progress callback for interactive CPD-1 updates. Status 1 marks the row Status3 and
        /// shows the latest version, and 0 marks it Status6; both then draw the bar from
        /// percentage. A negative status shows Status4 with the cached error, clears that error and
        /// returns without drawing. Other positive statuses only draw the bar.
        /// </summary>
        private void UpdateCallback(int percentage, int statusCode)
        {
            if (statusCode == 1)
            {
                UpdateNLStatus(GetText("Status3"));
                UpdateNLFirmware();
                AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.UpdateCallback: Finished upgrading");
            }
            if (statusCode < 0)
            {
                UpdateNLStatus(GetText("Status4") + " - " + cachedError);
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateCallback: Error {0}", cachedError);
                cachedError = "";
                return;
            }
            else if (statusCode == 0)
            {
                UpdateNLStatus(GetText("Status6"));
            }

            ShowProgressBar(percentage);
        }

        /// <summary>
        /// Turns a percentage into a ten-character bar of filled blocks and underscores and writes
        /// it into the current row. E.g. 37 gives 3 blocks and 7 underscores, 4 gives 1 block
        /// because any started progress shows one, 99 gives 9, and 100 gives all 10.
        /// </summary>
        private void ShowProgressBar(int percentage)
        {
            //Round to nearest 10%: (The int division is intentional, result is rounded down.)
            int nrOfBars = percentage / 10;

            //Adjust boundaries:
            if (percentage > 0 && nrOfBars == 0)
                nrOfBars = 1;
            else if (percentage == 100)
                nrOfBars = 10;
            else if (percentage < 100 && nrOfBars == 10)
                nrOfBars = 9;

            string progressBar = new String('█', nrOfBars) + new String('_', 10 - nrOfBars);
            UpdateNLProgress(progressBar);
        }

        private delegate void UpdateNLProgressCallback(String line);

        /// <summary>
        /// Stores the progress text on the row at currentNLD and redraws the list, on the UI
        /// thread; currentNLD has to be a valid row index by then. Exceptions from Invoke, such as
        /// one raised after the form's handle is gone, are logged and not rethrown.
        /// </summary>
        private void UpdateNLProgress(string progress)
        {
            if (nlwsLst.InvokeRequired)
            {
                UpdateNLProgressCallback method = UpdateNLProgress;
                try
                {
                    base.Invoke(method, new object[] { progress });
                }
                catch (Exception ex)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateNLProgress: Status {0} Exception {1}", progress, ex);
                }
            }
            else
            {
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[currentNLD];
                nld.Progress = progress;
                // The changed row object is written back into Items before Refresh repaints the
                // list.
                nlwsLst.Items[currentNLD] = nld;
                nlwsLst.Refresh();
            }
        }

        private delegate void UpdateNLStatusCallback(string status);

        /// <summary>
        /// Works like UpdateNLProgress, but for the row's Status text.
        /// </summary>
        private void UpdateNLStatus(string status)
        {
            if (nlwsLst.InvokeRequired)
            {
                UpdateNLStatusCallback method = UpdateNLStatus;
                try
                {
                    base.Invoke(method, new object[] { status });
                }
                catch (Exception ex)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateNLStatus: Status {0} Exception {1}", status, ex);
                }
            }
            else
            {
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[currentNLD];
                nld.Status = status;
                nlwsLst.Items[currentNLD] = nld;
                nlwsLst.Refresh();
            }
        }

        private delegate void UpdateNLFirmwareCallback(bool test = false);

        /// <summary>
        /// After a successful update, shows the newest file version of the row's type as both
        /// FMversion and NrfVersion. OnItemChecked then finds no difference for that row.
        /// </summary>
        private void UpdateNLFirmware(bool test = false)
        {
            if (nlwsLst.InvokeRequired)
            {
                try
                {
                    UpdateNLFirmwareCallback method = UpdateNLFirmware;
                    base.Invoke(method, new object[] { test });
                }
                catch (Exception ex)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateNLFirmware: Exception {0}", ex);
                }
            }
            else
            {
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[currentNLD];
                if (nld.Type == CPDType.CPD1)
                {
                    nld.FMversion = LatestFMfileVersion;
                    nld.NrfVersion = LatestFMfileVersion;
                }
                if (nld.Type == CPDType.CPD2)
                {
                    nld.FMversion = LatestFMfileVersion2;
                    nld.NrfVersion = LatestFMfileVersion2;
                }
                nlwsLst.Items[currentNLD] = nld;
                nlwsLst.Refresh();
            }
        }

        /// <summary>
        /// Flashes older firmware onto the selected row's device. A CPD-1 row runs NoahD.exe from
        /// Program.location with Program.previousFWfileName as its argument and waits for it to
        /// exit. A CPD-2 row with an electronic label gets the oldest .img file through a blocking
        /// DoUpdateAsync. Afterwards it hides the downgrade and reload buttons, sleeps 2 seconds
        /// and starts a rescan, all on the UI thread.
        /// </summary>
        private void btnDowngrade_Click(object sender, EventArgs e)
        {

            try
            {

                btnDowngrade.Enabled = false;
                disableEvents = true;
                int hilight = nlwsLst.SelectedIndex;
                // With nothing selected the button hides itself again, so the key combination is
                // needed to bring it back.
                if (hilight < 0)
                {
                    MessageBox.Show(GetText("DowngradeText1"), caption);
                    btnDowngrade.Visible = false;
                    disableEvents = false;
                    return;
                }
                btnScan.Enabled = false;
                // The selected row's type chooses the path: CPD1 runs an external tool, CPD2
                // flashes through the library.
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[hilight];
                if (nld.Type == CPDType.CPD1)
                {
                    StringBuilder errors = new StringBuilder();
                    using (Process proc = new Process())
                    {
                        proc.StartInfo.FileName = Program.location + "NoahD.exe";
                        proc.StartInfo.WorkingDirectory = Program.location;
                        if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnDowngrade_Click: CPD1 FileName {0} WorkingDir {1} Serial {2} CurrentFirmware {3} CurrentNrfVersion {4}", proc.StartInfo.FileName, proc.StartInfo.WorkingDirectory, nld.Serial, nld.FMversion, nld.NrfVersion);
                        proc.StartInfo.Arguments = Program.previousFWfileName;
                        proc.StartInfo.CreateNoWindow = false;
                        proc.StartInfo.UseShellExecute = true;
                        // UseShellExecute true starts the tool as a separate process, and
                        // WaitForExit holds the UI thread until that process ends.
                        proc.Start();

                        Cursor.Current = Cursors.WaitCursor;
                        proc.WaitForExit();
                        if (errors.Length > 0)
                        {
                            AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnDowngrade_Click: " + errors, null);
                        }

                    }
                }
                if (nld.Type == CPDType.CPD2)
                {
                    if (nld.ElecLabel2 != null)
                    {
                        // The device info is read again from the enumerated device stored on the
                        // row, blocking the UI thread.
                        var fw = nld.Device.DeviceInfoAsync().GetAwaiter().GetResult().Firmware;
                        if (AppLogger.IsDebugEnabled) AppLogger.DebugFormat("NoahLinkWirelessUpgraderMainForm.btnDowngrade_Click: CDP2 Serial {0} CurrentFirmware {1} CurrentNrfVersion {2}", nld.Serial, nld.FMversion, nld.NrfVersion);
                        try
                        {
                            this.UseWaitCursor = true;
                            Cursor.Current = Cursors.WaitCursor;
                            // GetResult blocks the UI thread with no progress callback, so the row
                            // shows no progress during the downgrade. A failure is logged, and the
                            // method still hides the buttons and rescans.
                            fw.DoUpdateAsync(PreviousFMfileVersion2).GetAwaiter().GetResult();
                            // GetDevice enumerates again, up to 30 times and 1 second apart while
                            // it gets no array, and looks for this serial.
                            Syvonor.CPD.IEnumeratedDevice enDev = GetDevice(Convert.ToString(nld.Serial));
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnDowngrade_Click: ", ex);
                        }
                    }
                    else
                    {
                        MessageBox.Show(GetText("DowngradeText2"), caption);
                    }
                }
                this.UseWaitCursor = false;
                Cursor.Current = Cursors.Default;
                btnDowngrade.Enabled = false;
                btnDowngrade.Visible = false;
                btnReload.Enabled = false;
                btnReload.Visible = false;

                // Sleeps on the UI thread before the rescan starts.
                Thread.Sleep(2000);
                btnScan_Click(null, null);
            }
            catch (Exception ex)
            {
                AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnDowngrade_Click: ", ex);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                disableEvents = false;
            }
        }

        /// <summary>
        /// Ctrl+Shift+Alt+D shows and enables the hidden downgrade button. OnLoad sets KeyPreview,
        /// so the form sees these keys while one of its controls has focus.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.Shift && e.Alt && e.KeyCode == Keys.D)
            {
                btnDowngrade.Enabled = true;
                btnDowngrade.Visible = true;
            }

        }

        /// <summary>
        /// Looks for a device without a cpd-1 label whose SerialNumber string equals serial.
        /// Enumeration is retried up to 30 times, 1 second apart, but only while it returns null.
        /// Devices whose info read throws are logged and skipped.
        /// </summary>
        private Syvonor.CPD.IEnumeratedDevice GetDevice(string serial)
        {
            Syvonor.CPD.DeviceEnumerator devEnumerator = new Syvonor.CPD.DeviceEnumerator();
            CancellationToken cancellationToken = default(CancellationToken);
            Syvonor.CPD.IEnumeratedDevice[] Devices2 = null;
            for (int i = 0; i < 30; i++)
            {
                Devices2 = devEnumerator.EnumerateAllDevicesAsync(cancellationToken).GetAwaiter().GetResult();
                if (Devices2 != null)
                {
                    foreach (Syvonor.CPD.IEnumeratedDevice iep in Devices2)
                    {
                        try
                        {
                            Syvonor.CPD.IDeviceInfo info = iep.DeviceInfoAsync().GetAwaiter().GetResult();
                            if (info != null)
                            {
                                if (info.IsElectronicLabelAvailable)
                                {
                                    if (info.ElectronicLabel.Model.ToLower(CultureInfo.InvariantCulture) != "cpd-1")
                                    {
                                        if (serial == info.SerialNumber)
                                        {
                                            return iep;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.UpdateList: Exception when accessing device. {0}", ex);
                        }
                    }
                    // The loop ends after the first non-null result even when no serial matched,
                    // and null is returned.
                    break;
                }
                Thread.Sleep(1000);
            }
            return null;
        }

        /// <summary>
        /// Sets the upgrade button when a row's check is about to change. ItemCheck fires before
        /// the new state is applied, so the checked rows are counted from the current states and
        /// the count is then moved by one for NewValue. E.g. with one checked row being unchecked,
        /// the count is 1, drops to 0 and the button is disabled. While some row stays checked, the
        /// row being changed decides: a CPD-1 row enables the button when its firmware differs from
        /// FirmwareVersion or from its NrfVersion, a CPD-2 row when its firmware differs from
        /// FirmwareVersion2.
        /// </summary>
        private void OnItemChecked(object sender, ItemCheckEventArgs e)
        {
            // Rows that are Indeterminate change nothing here; the handler added in OnLoad keeps
            // them Indeterminate.
            if (e.CurrentValue == CheckState.Indeterminate) return;

            int count = 0;
            for (int i = 0; i < nlwsLst.Items.Count; i++)
            {
                if ((nlwsLst.GetItemCheckState(i) != CheckState.Indeterminate) && (nlwsLst.GetItemCheckState(i) == CheckState.Checked))
                    count++;
            }
            if (e.NewValue == CheckState.Unchecked)
            {
                count--;
            }
            if (e.NewValue == CheckState.Checked)
            {
                count++;
            }
            if (count > 0)
            {
                bool btnEnable = false;
                // The decision uses the versions of the item being checked. UpdateList's Add with a
                // check state raises this too, while no item is selected.
                NoahLinkDevice nld = (NoahLinkDevice)((CheckedListBox)sender).Items[e.Index];
                if (nld.Type == CPDType.CPD1)
                {
                    if (nld.FMversion != FirmwareVersion
                        || nld.NrfVersion != nld.FMversion)
                    {
                        btnEnable = true;
                    }
                }
                if (nld.Type == CPDType.CPD2)
                {
                    if (nld.FMversion != FirmwareVersion2)
                    {
                        btnEnable = true;
                    }
                }
                btnUpgrade.Enabled = btnEnable;
            }
            else
            {
                btnUpgrade.Enabled = false;
            }
        }

        /// <summary>
        /// Restores the form from minimized and brings it to the front by setting TopMost on and
        /// then back to its former value.
        /// </summary>
        private void ShowMe()
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            // get our current "TopMost" value (ours will always be false though)
            bool top = TopMost;

            // make our form jump to the top of everything
            TopMost = true;

            // set it back to whatever it was
            TopMost = top;
        }

        /// <summary>
        /// Calls ShowMe for the registered WM_SHOWME123 message, runs the base handler, then
        /// handles WM_DEVICECHANGE unless disableEvents is set. A device change starts a rescan
        /// only when a fresh enumeration gives a count that differs from the stored array. The
        /// Nibelung count is compared first, and the Syvonor enumeration runs only when that count
        /// matches; both run on the UI thread.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_SHOWME123)
            {
                ShowMe();
            }
            base.WndProc(ref m);

            if (m.Msg == WmDevicechange && !disableEvents)
            {
                if (devices.Length != GetDeviceCount() || devices2.Length != GetDevice2Count())
                {
                    // Only arrival and removal-complete events start a rescan; other wParam values
                    // fall through.
                    switch ((int)m.WParam)
                    {
                        case DbtDevicearrival:
                            Usb_DeviceAdded();
                            break;

                        case DbtDeviceremovecomplete:
                            Usb_DeviceRemoved();

                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Starts a full rescan on a new Initialize thread, as Usb_DeviceAdded and btnScan_Click
        /// do.
        /// </summary>
        private void Usb_DeviceRemoved()
        {
            Cursor.Current = Cursors.WaitCursor;
            demoThread = new Thread(() => Initialize(this));
            demoThread.Start();
        }

        /// <summary>
        /// Counts Syvonor devices with a new blocking enumeration for WndProc's comparison; the
        /// array itself is dropped.
        /// </summary>
        private int GetDevice2Count()
        {
            Syvonor.CPD.DeviceEnumerator devEnumerator = new Syvonor.CPD.DeviceEnumerator();
            CancellationToken cancellationToken = default(CancellationToken);
            return devEnumerator.EnumerateAllDevicesAsync(cancellationToken).GetAwaiter().GetResult().Length;
        }

        /// <summary>
        /// Counts Nibelung devices with a new enumeration for the same comparison.
        /// </summary>
        private int GetDeviceCount()
        {
            DeviceEnumerator devEnumerator = new DeviceEnumerator();
            return devEnumerator.EnumerateAllDevices(true).Length;
        }

        private void Usb_DeviceAdded()
        {
            Cursor.Current = Cursors.WaitCursor;
            demoThread = new Thread(() => Initialize(this));
            demoThread.Start();
        }

        /// <summary>
        /// Handles the Load event. It localizes the controls, keeps Indeterminate rows locked,
        /// records the title and enumerates both libraries on the UI thread, which fills the arrays
        /// that WndProc and btnUpgrade_Click read, before starting Initialize. If enumeration
        /// throws, a message is shown, the upgrade button is disabled and no Initialize thread is
        /// started.
        /// </summary>
        private void OnLoad(object sender, EventArgs evt)
        {
            Cursor.Current = Cursors.WaitCursor;
            label1.Text = GetText("label1");
            lblSerial.Text = GetText("lblSerial");
            lblFirmware.Text = GetText("lblFirmware");
            lblStatus.Text = GetText("lblStatus");
            Text = GetText("Title");
            btnScan.Text = GetText("btnScan");
            btnUpgrade.Text = GetText("btnUpgrade");
            btnClose.Text = GetText("btnClose");
            // Runs after OnItemChecked, which was wired first. A change of an Indeterminate row is
            // turned back to Indeterminate, so rows that CheckVersion marks that way cannot be
            // picked for an upgrade.
            nlwsLst.ItemCheck += (s, e) =>
            {
                if (e.CurrentValue == CheckState.Indeterminate)
                    e.NewValue = CheckState.Indeterminate;
            };
            // Captured after the localized title is set, so UpdateTitle uses the translated text.
            OrigTitle = Text;
            this.KeyPreview = true;
            try
            {
                CancellationToken cancellationToken = CancellationToken.None;
                Syvonor.CPD.DeviceEnumerator devEnumerator2 = new Syvonor.CPD.DeviceEnumerator();
                // Result wraps a failure of this call in AggregateException, while the Nibelung
                // call below throws its own exception. The catch compares the message of whichever
                // exception arrives.
                devices2 = devEnumerator2.EnumerateAllDevicesAsync(cancellationToken).Result;
                DeviceEnumerator devEnumerator = new DeviceEnumerator();
                devices = devEnumerator.EnumerateAllDevices(true);

                demoThread = new Thread(() => Initialize(this));
                demoThread.Start();
            }
            catch (Exception ex)
            {
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.NoahLinkWirelessUpgraderMainForm: Exception in Device Scanning : {0}", ex);
                // The exact message text selects the Msg9 box; any other failure shows Msg10 with
                // the message appended.
                if (ex.Message == "Device already in use")
                {
                    ShowMsg(GetText("Msg9"));
                }
                else
                {
                    ShowMsg(GetText("Msg10") + "\r\n\r\n" + ex.Message);
                }
                EnableUpgradeButton(false);
            }
        }

        /// <summary>
        /// Opens the ElectronicLabel dialog for the selected row. UpdateList gives a row either
        /// ElecLabel (CPD-1) or ElecLabel2 (CPD-2), so one dialog opens per click; with no
        /// selection nothing happens.
        /// </summary>
        private void btnDeviceInfo_Click(object sender, EventArgs e)
        {
            int hilight = nlwsLst.SelectedIndex;
            if (hilight > -1)
            {
                NoahLinkDevice nld = (NoahLinkDevice)nlwsLst.Items[hilight];
                if (nld.ElecLabel != null)
                {
                    ElectronicLabel el = new ElectronicLabel(nld);
                    el.StartPosition = FormStartPosition.CenterParent;
                    el.ShowDialog(this);
                }
                if (nld.ElecLabel2 != null)
                {
                    ElectronicLabel el = new ElectronicLabel(nld);
                    el.StartPosition = FormStartPosition.CenterParent;
                    el.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Enables Device Info only while a row is selected, and does nothing while an upgrade or
        /// downgrade runs.
        /// </summary>
        private void LstSelectedIndexChanged(object sender, EventArgs e)
        {
            if (disableEvents) return;

            int hilight = nlwsLst.SelectedIndex;
            if (hilight > -1)
            {
                btnDeviceInfo.Enabled = true;
            }
            else
            {
                btnDeviceInfo.Enabled = false;
            }
        }

        /// <summary>
        /// For each Nibelung device for which ShouldUpdate returns false, first runs
        /// btnDowngrade_Click for the selected row, then writes the newest .upd file to the device
        /// with a progress callback. Errors are logged, written into the row at currentNLD and
        /// cached. The designer creates this button hidden and disabled, and btnDowngrade_Click
        /// hides and disables it again.
        /// </summary>
        private void btnReload_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                Console.CancelKeyPress += (sender1, args) => { args.Cancel = true; };

                foreach (IEnumeratedDevice enumeratedDevice in devices)
                {
                    if (!ShouldUpdate(enumeratedDevice))
                    {
                        try
                        {
                            btnDowngrade_Click(null, null);
                            currentEnumeratedDevice = enumeratedDevice;
                            enumeratedDevice.DeviceInfo.Firmware.ShouldUpdateTo(FirmwareFile);
                            enumeratedDevice.DeviceInfo.Firmware.DoUpdate(FirmwareFile, UpdateCallback);
                        }

                        catch (Exception ex)
                        {
                            AppLogger.Error("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: err ", ex);
                            if (ex.InnerException != null)
                            {
                                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: inner message {0}", ex.InnerException.Message);
                            }
                            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnUpgrade_Click: {0} message ", ex.Message);
                            UpdateNLStatus(GetText("Status2") + " - " + ex.Message);
                            currentEnumeratedDevice = null;
                            cachedError = ex.Message;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnReload_Click: inner message {0}", ex.InnerException.Message);
                }
                AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.btnReload_Click: {0} message ", ex.Message);
                UpdateNLStatus(GetText("Status2") + " - " + ex.Message);
                currentEnumeratedDevice = null;
                cachedError = ex.Message;
            }
        }

        /// <summary>
        /// Calls Program.CleanUpFiles(false) once the form is closed. The closing line is written
        /// with ErrorFormat, so no IsDebugEnabled check applies to it.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            Program.CleanUpFiles(false);
            AppLogger.ErrorFormat("NoahLinkWirelessUpgraderMainForm.OnFormClosed: Program closed.");
        }

        /// <summary>
        /// Shows the About dialog with both library versions and the newest CPD-1 and CPD-2 file
        /// versions.
        /// </summary>
        private void btnAbout_Click(object sender, EventArgs e)
        {
            About about = new About(nblVersion, nbl2Version, FirmwareVersion, FirmwareVersion2);
            about.StartPosition = FormStartPosition.CenterParent;
            about.ShowDialog(this);
        }

        /// <summary>
        /// Refuses every close while UseWaitCursor is true, the state that btnUpgrade_Click and
        /// btnDowngrade_Click set while flashing CPD-2 devices.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (UseWaitCursor) e.Cancel = true;
        }
        #endregion

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Holds one NoahLinkDevice per listed device; currentNLD is an index into these rows.
        /// </summary>
        private System.Windows.Forms.CheckedListBox nlwsLst;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnUpgrade;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblSerial;
        private System.Windows.Forms.Label lblFirmware;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnScan;
        private System.Windows.Forms.Button btnDowngrade;
        private System.Windows.Forms.Button btnDeviceInfo;
        private System.Windows.Forms.Button btnReload;
        private System.Windows.Forms.StatusStrip statusStrip1;
        /// <summary>
        /// Status strip label whose text UpdateTitle sets.
        /// </summary>
        private System.Windows.Forms.ToolStripStatusLabel ts;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Button btnAbout;

        /// <summary>
        /// Disposes the designer's components, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It wires ItemCheck to OnItemChecked, SelectedIndexChanged to
        /// LstSelectedIndexChanged, the button clicks, Load to OnLoad, and the closing and key
        /// events. It also creates the downgrade and reload buttons hidden and disabled. The
        /// constructor later changes the border style to FixedDialog.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NoahLinkWirelessUpgraderMainForm));
            this.nlwsLst = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblSerial = new System.Windows.Forms.Label();
            this.lblFirmware = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnScan = new System.Windows.Forms.Button();
            this.btnDowngrade = new System.Windows.Forms.Button();
            this.btnDeviceInfo = new System.Windows.Forms.Button();
            this.btnReload = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.ts = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.btnAbout = new System.Windows.Forms.Button();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // nlwsLst
            // 
            this.nlwsLst.FormattingEnabled = true;
            this.nlwsLst.Location = new Point(13, 65);
            this.nlwsLst.Name = "nlwsLst";
            this.nlwsLst.Size = new Size(495, 79);
            this.nlwsLst.TabIndex = 0;
            this.nlwsLst.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.OnItemChecked);
            this.nlwsLst.SelectedIndexChanged += new System.EventHandler(this.LstSelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(168, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Noahlink Wireless devices found :";
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.Location = new Point(97, 150);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new Size(75, 23);
            this.btnUpgrade.TabIndex = 2;
            this.btnUpgrade.Text = "Upgrade";
            this.btnUpgrade.UseVisualStyleBackColor = true;
            this.btnUpgrade.Click += new System.EventHandler(this.btnUpgrade_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(433, 150);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblSerial
            // 
            this.lblSerial.AutoSize = true;
            this.lblSerial.Location = new Point(33, 46);
            this.lblSerial.Name = "lblSerial";
            this.lblSerial.Size = new Size(74, 13);
            this.lblSerial.TabIndex = 4;
            this.lblSerial.Text = "Serial number:";
            // 
            // lblFirmware
            // 
            this.lblFirmware.AutoSize = true;
            this.lblFirmware.Location = new Point(121, 46);
            this.lblFirmware.Name = "lblFirmware";
            this.lblFirmware.Size = new Size(89, 13);
            this.lblFirmware.TabIndex = 5;
            this.lblFirmware.Text = "Firmware version:";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(216, 46);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(40, 13);
            this.lblStatus.TabIndex = 6;
            this.lblStatus.Text = "Status:";
            // 
            // btnScan
            // 
            this.btnScan.Location = new Point(13, 150);
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new Size(75, 23);
            this.btnScan.TabIndex = 7;
            this.btnScan.Text = "Search";
            this.btnScan.UseVisualStyleBackColor = true;
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // btnDowngrade
            // 
            this.btnDowngrade.Enabled = false;
            this.btnDowngrade.Location = new Point(181, 150);
            this.btnDowngrade.Name = "btnDowngrade";
            this.btnDowngrade.Size = new Size(75, 23);
            this.btnDowngrade.TabIndex = 8;
            this.btnDowngrade.Text = "Downgrade";
            this.btnDowngrade.UseVisualStyleBackColor = true;
            this.btnDowngrade.Visible = false;
            this.btnDowngrade.Click += new System.EventHandler(this.btnDowngrade_Click);
            // 
            // btnDeviceInfo
            // 
            this.btnDeviceInfo.Location = new Point(404, 13);
            this.btnDeviceInfo.Name = "btnDeviceInfo";
            this.btnDeviceInfo.Size = new Size(104, 23);
            this.btnDeviceInfo.TabIndex = 9;
            this.btnDeviceInfo.Text = "Device Info";
            this.btnDeviceInfo.UseVisualStyleBackColor = true;
            this.btnDeviceInfo.Click += new System.EventHandler(this.btnDeviceInfo_Click);
            // 
            // btnReload
            // 
            this.btnReload.Enabled = false;
            this.btnReload.Location = new Point(265, 150);
            this.btnReload.Name = "btnReload";
            this.btnReload.Size = new Size(75, 23);
            this.btnReload.TabIndex = 14;
            this.btnReload.Text = "Reinstall FW";
            this.btnReload.UseVisualStyleBackColor = true;
            this.btnReload.Visible = false;
            this.btnReload.Click += new System.EventHandler(this.btnReload_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ts,
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new Point(0, 182);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(520, 22);
            this.statusStrip1.TabIndex = 17;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // ts
            // 
            this.ts.Name = "ts";
            this.ts.Size = new Size(0, 17);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new Size(0, 17);
            // 
            // btnAbout
            // 
            this.btnAbout.Location = new Point(349, 150);
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.Size = new Size(75, 23);
            this.btnAbout.TabIndex = 18;
            this.btnAbout.Text = "About";
            this.btnAbout.UseVisualStyleBackColor = true;
            this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
            // 
            // NoahLinkWirelessUpgraderMainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new Size(520, 204);
            this.Controls.Add(this.btnAbout);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnReload);
            this.Controls.Add(this.btnDeviceInfo);
            this.Controls.Add(this.btnDowngrade);
            this.Controls.Add(this.nlwsLst);
            this.Controls.Add(this.btnScan);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblFirmware);
            this.Controls.Add(this.lblSerial);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnUpgrade);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NoahLinkWirelessUpgraderMainForm";
            this.Text = "Noahlink Wireless Upgrader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnLoad);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
