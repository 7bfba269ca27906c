using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Noahlink_Wireless_Firmware_Upgrader;
using Syvonor.Logging;
using Xunit;

namespace Syvonor.CPD.Tests
{
    /// <summary>
    /// The Upgrader's jobs through the form's own handlers, on stand-in dongles: two of each kind,
    /// and firmware files beside the program (where the form looks for them).
    /// </summary>
    public class UpgraderTests : IDisposable
    {
        /// <summary>
        /// Firmware files are written to this folder because the form looks for them beside the
        /// program; Dispose deletes each one.
        /// </summary>
        private static readonly string AppFolder = Path.GetDirectoryName(typeof(NoahLinkWirelessUpgraderMainForm).Assembly.Location);
        private readonly string _standIn = Path.Combine(Path.GetTempPath(), "upgrader-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousStandIn = Environment.GetEnvironmentVariable("CPD_STANDIN");
        private readonly List<string> _firmware = new List<string>();
        /// <summary>
        /// Every opened form, so Dispose can wait for its scan and then dispose it.
        /// </summary>
        private readonly List<Form> _forms = new List<Form>();

        public UpgraderTests()
        {
            LogManager.Initialize(new NLogLoggerFactory());
            Directory.CreateDirectory(_standIn);
            Environment.SetEnvironmentVariable("CPD_STANDIN", _standIn);
            // 2.20 and 2.30 for one kind, 3.5 and 3.10 for the other. Against the newest files,
            // 2.21 and 3.10, each kind has one older dongle and one that is newer or equal.
            Dongle("a&1", "cpd-1", "1000000001", "2.20");
            Dongle("b&2", "cpd-1", "1000000002", "2.30");
            Dongle("c&3", "cpd-2", "2000000001", "3.5");
            Dongle("d&4", "cpd-2", "2000000002", "3.10");
            // The older file of each kind serves the downgrade test, and the newer one serves the
            // upgrades.
            Firmware("NLW_2_17.upd", 2, 17);
            Firmware("NLW_2_21.upd", 2, 21);
            Firmware("NLW_3_00.img", 3, 0);
            Firmware("NLW_3_10.img", 3, 10);
        }

        public void Dispose()
        {
            foreach (Form form in _forms)
            {
                // A scan still running Invokes onto the window: it ends first.
                Pump(() => !Get<Thread>(form, "demoThread").IsAlive);
                form.Dispose();
            }
            foreach (string file in _firmware)
                File.Delete(file);
            Directory.Delete(_standIn, true);
            Environment.SetEnvironmentVariable("CPD_STANDIN", _previousStandIn);
        }

        [Fact]
        public void WindowListsBothKindsInEnglishAndSearchRescans()
        {
            // No German string table: the texts fall back to English.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                NoahLinkWirelessUpgraderMainForm form = Open();
                Assert.Equal("Noahlink Wireless devices found:", Get<Label>(form, "label1").Text);
                Assert.Equal("Search", Get<Button>(form, "btnScan").Text);
                // Older than the newest file: checked; newer: locked; the same: unchecked. Syvonor.CPD
                // lists the newer PIC firmware first.
                Assert.Equal(new[] { "1000000001 2.20 Checked", "1000000002 2.30 Indeterminate", "2000000002 3.10 Unchecked", "2000000001 3.5 Checked" }, Rows(form));
                Assert.True(Get<Button>(form, "btnUpgrade").Enabled);

                // Removing a dongle file and pressing Search rescans: the 2.30 row is gone, and
                // the others keep their order.
                File.Delete(Path.Combine(_standIn, "b&2.dongle"));
                Handler(form, "btnScan_Click", null, EventArgs.Empty);
                WaitForScan(form);
                Assert.Equal(new[] { "1000000001 2.20 Checked", "2000000002 3.10 Unchecked", "2000000001 3.5 Checked" }, Rows(form));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UpgradeFlashesTheCheckedRowsFromTheNewestFilesWithProgressInTheRows()
        {
            NoahLinkWirelessUpgraderMainForm form = Open();
            var shown = new List<string>();
            // Records the confirmation text and accepts it with OK.
            AnswerDialog(dialog => shown.Add(MessageText(dialog)));

            // Returns at the first CPD-2 update; the CPD-1 rows were flashed by then.
            Handler(form, "btnUpgrade_Click", null, EventArgs.Empty);
            Assert.StartsWith("Do not unplug", shown.Single());
            // The first CPD-1 row went from 2.20 to the newest file, 2.21, and stays checked until
            // the next scan.
            Assert.Equal("1000000001 2.21 Upgraded ██████████ Checked", Rows(form)[0]);
            // Pumps until idle and collects every row shown as Upgrading, so the CPD-2 progress
            // can be checked afterwards.
            Pump(() =>
            {
                shown.AddRange(Rows(form).Where(row => row.Contains("Upgrading")));
                return Idle(form);
            });

            // At least one filled and one empty progress cell means the row was seen partway
            // through the update.
            Assert.Contains(shown, row => Regex.IsMatch(row, "^2000000001 3.5 Upgrading... █+_+ Checked$"));
            // After the rescan, each updated row equals the newest file and is unchecked; the 2.30
            // row stays locked.
            Assert.Equal(new[] { "1000000001 2.21 Unchecked", "1000000002 2.30 Indeterminate", "2000000001 3.10 Unchecked", "2000000002 3.10 Unchecked" }, Rows(form));
        }

        [Fact]
        public void CtrlShiftAltDShowsDowngradeTakingACpd2RowToTheOldestImageAndRunningNoahDForACpd1Row()
        {
            NoahLinkWirelessUpgraderMainForm form = Open();
            Button downgrade = Get<Button>(form, "btnDowngrade");
            Assert.False(downgrade.Visible);
            // The button stays hidden until this key combination reaches the form's KeyDown
            // handler.
            var keys = new KeyEventArgs(Keys.Control | Keys.Shift | Keys.Alt | Keys.D);
            Handler(form, "Form1_KeyDown", form, keys);
            Assert.True(downgrade.Visible);

            // Row 3 is 2000000001 at 3.5, the last row in the order asserted in the listing test.
            Get<CheckedListBox>(form, "nlwsLst").SelectedIndex = 3;
            Handler(form, "btnDowngrade_Click", null, EventArgs.Empty);
            Assert.False(downgrade.Visible);
            WaitForScan(form);
            // The oldest image, 3.0, is now on the dongle; it is older than 3.10, so the row is
            // checked again.
            Assert.Equal("2000000001 3.0 Checked", Rows(form)[3]);

            // NoahD.exe from the program's folder. Program.Main hands it the older .upd; here it
            // gets none, prints its help and ends, and the window goes on.
            Handler(form, "Form1_KeyDown", form, keys);
            // The button hides after each downgrade, so the keys are sent again; row 0 is the
            // CPD-1 dongle at 2.20.
            Get<CheckedListBox>(form, "nlwsLst").SelectedIndex = 0;
            Handler(form, "btnDowngrade_Click", null, EventArgs.Empty);
            Assert.False(downgrade.Visible);
            WaitForScan(form);
            // The CPD-1 row keeps 2.20, because the tool got no file and changed nothing.
            Assert.Equal("1000000001 2.20 Checked", Rows(form)[0]);
        }

        [Fact]
        public void DeviceInfoShowsTheSelectedRowsElectronicLabel()
        {
            NoahLinkWirelessUpgraderMainForm form = Open();
            Get<CheckedListBox>(form, "nlwsLst").SelectedIndex = 3;
            string[] labels = null;
            // Collects every label text of the info dialog before it closes.
            AnswerDialog(dialog => labels = dialog.Controls.OfType<Label>().Select(label => label.Text).ToArray());

            Handler(form, "btnDeviceInfo_Click", null, EventArgs.Empty);

            // The labels must include the serial, model, FCC and IC values that Dongle wrote into
            // c&3.dongle.
            Assert.Subset(new HashSet<string>(labels), new HashSet<string> { "2000000001", "cpd-2", "FCC-cpd-2", "IC-cpd-2" });
        }

        [Fact]
        public void AboutShowsTheLibraryAndFirmwareVersions()
        {
            NoahLinkWirelessUpgraderMainForm form = Open();
            var shown = new Dictionary<string, string>();
            AnswerDialog(dialog =>
            {
                foreach (string name in new[] { "lblNibelungValue", "lblFirmwareValue", "lblFirmware2Value" })
                    shown[name] = dialog.Controls[name].Text;
            });

            Handler(form, "btnAbout_Click", null, EventArgs.Empty);

            // The expected library version is read from the DLL's file version in the same folder.
            Assert.Equal(FileVersionInfo.GetVersionInfo(Path.Combine(AppFolder, "Nibelung.CPD.dll")).FileVersion, shown["lblNibelungValue"]);
            // The firmware labels show the newest file of each kind, 2.21 and 3.10.
            Assert.Equal("2.21", shown["lblFirmwareValue"]);
            Assert.Equal("3.10", shown["lblFirmware2Value"]);
        }

        [Fact]
        public void SilentRunUpgradesAllWithoutAWindowAndReturnsTheExitCode()
        {
            // Silent mode upgrades each older dongle and leaves the newer 2.30 alone; the versions
            // are listed as a, b, c, d in file order.
            Assert.Equal(0, RunSilent());
            Assert.Equal(new[] { "2.21", "2.30", "3.10", "3.10" }, PicVersions());

            // The newest .upd is no manifest: that CPD-1 update fails, and the exit code says so.
            Dongle("a&1", "cpd-1", "1000000001", "2.20");
            File.WriteAllText(Path.Combine(AppFolder, "NLW_2_22.upd"), "no manifest");
            _firmware.Add(Path.Combine(AppFolder, "NLW_2_22.upd"));
            Assert.Equal(1, RunSilent());
            Assert.Equal("2.20", PicVersions()[0]);

            // A CPD-2 update that fails (its dongle's image is not confirmed) also gives 1.
            File.Delete(Path.Combine(AppFolder, "NLW_2_22.upd"));
            // Dongle rewrites c at 3.5 with confirmed=1, and the Replace then turns that into
            // confirmed=0.
            Dongle("c&3", "cpd-2", "2000000001", "3.5");
            File.WriteAllText(Path.Combine(_standIn, "c&3.dongle"), File.ReadAllText(Path.Combine(_standIn, "c&3.dongle")).Replace("confirmed=1", "confirmed=0"));
            // Only c's result is checked here: the exit code is 1, and c keeps 3.5.
            Assert.Equal(1, RunSilent());
            Assert.Equal("3.5", PicVersions()[2]);
        }

        [Fact]
        public void DeviceChangesRescanOnlyWhenADongleCountChanges()
        {
            // Under Mono WM_DEVICECHANGE never arrives: it is handed to WndProc.
            NoahLinkWirelessUpgraderMainForm form = Open();
            Thread scan = Get<Thread>(form, "demoThread");
            // WM_DEVICECHANGE with the code the test sends after adding a dongle. The count has
            // not changed, so the scan thread is the same object and no rescan started.
            WndProc(form, 0x0219, 0x8000);
            Assert.Same(scan, Get<Thread>(form, "demoThread"));

            // A fifth dongle, so the next message finds a changed count.
            Dongle("e&5", "cpd-1", "1000000003", "2.21");
            WndProc(form, 0x0219, 0x8000);
            WaitForScan(form);
            // The new 2.21 dongle sorts after the other two CPD-1 rows and is unchecked, since it
            // equals the newest file.
            Assert.Equal("1000000003 2.21 Unchecked", Rows(form)[2]);

            File.Delete(Path.Combine(_standIn, "c&3.dongle"));
            // The code the test sends after removing a dongle; the rescan drops 2000000001.
            WndProc(form, 0x0219, 0x8004);
            WaitForScan(form);
            // The first 10 characters of each row are its serial.
            Assert.Equal(new[] { "1000000001", "1000000002", "1000000003", "2000000002" }, Rows(form).Select(row => row.Substring(0, 10)));
        }

        [Fact]
        public void WithoutFirmwareFilesTheWindowSaysSo()
        {
            // Removed before the window opens, so its first scan finds no firmware files.
            foreach (string file in _firmware)
                File.Delete(file);
            string message = null;
            // Set up before Open, since the message appears while the window is starting.
            AnswerDialog(dialog => message = MessageText(dialog));

            NoahLinkWirelessUpgraderMainForm form = Open();

            Assert.StartsWith("No valid firmware files were found.", message);
            Assert.Empty(Rows(form));
        }

        private void Dongle(string name, string kind, string serial, string version)
        {
            // The address ends in the name's last character, so a&1 gives C0:00:00:00:00:01.
            // Reusing a name rewrites the same file.
            File.WriteAllText(Path.Combine(_standIn, name + ".dongle"),
                $"kind={kind}\nserial={serial}\npic={version}\nnrf={version}\nhw=3\nmodel={kind}\nfcc=FCC-{kind}\nic=IC-{kind}\naddress=C0:00:00:00:00:0{name.Last()}\nconfirmed=1\n");
        }

        /// <summary>
        /// A .upd manifest or .img image: signature, version at bytes 20 and 21.
        /// </summary>
        private void Firmware(string name, byte major, byte minor)
        {
            var content = new byte[64];
            new byte[] { 0x3D, 0xB8, 0xF3, 0x96 }.CopyTo(content, 0);
            // NLW_3_10.img, for example, holds 3 and 10 here.
            content[20] = major;
            content[21] = minor;
            string path = Path.Combine(AppFolder, name);
            File.WriteAllBytes(path, content);
            _firmware.Add(path);
        }

        private string[] PicVersions()
        {
            // Ordinal order by path, so index 0 is a&1 and index 2 is c&3.
            return Directory.GetFiles(_standIn, "*.dongle").OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => File.ReadAllLines(path).Single(line => line.StartsWith("pic=")).Substring(4)).ToArray();
        }

        private int RunSilent()
        {
            // Runs the program under mono with -s, in a separate process with no window of this
            // test's own.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppFolder, "NoahLinkWirelessUpgrader.exe") + "\" -s") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // Two minutes at most; a run still going is killed before the assertion fails.
                bool exited = process.WaitForExit(120000);
                if (!exited)
                    process.Kill();
                Assert.True(exited, "the silent run did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Shows the window as Application.Run does, and waits for its first scan. Its awaits come
        /// back through the window's messages, as in the program.
        /// </summary>
        private NoahLinkWirelessUpgraderMainForm Open()
        {
            // Awaits inside the form resume through this context, so they only continue while Pump
            // calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The window tests do not use the exit code from the out parameter.
            var form = new NoahLinkWirelessUpgraderMainForm(out int exitCode);
            _forms.Add(form);
            form.Show();
            WaitForScan(form);
            return form;
        }

        private static void WaitForScan(Form form)
        {
            Pump(() => Idle(form));
        }

        /// <summary>
        /// No scan running and no upgrade or downgrade going on.
        /// </summary>
        private static bool Idle(Form form)
        {
            // Both are private fields of the form: the scan thread and the flag set during an
            // upgrade or downgrade.
            return !Get<Thread>(form, "demoThread").IsAlive && !Get<bool>(form, "disableEvents");
        }

        private static void Pump(Func<bool> done)
        {
            // Two minutes at most. Each pass lets queued messages run, including the scan thread's
            // Invokes, and then sleeps 10 ms.
            DateTime end = DateTime.Now.AddMinutes(2);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Each row as serial, firmware, status and progress, and its check state.
        /// </summary>
        private static string[] Rows(Form form)
        {
            CheckedListBox list = Get<CheckedListBox>(form, "nlwsLst");
            // Runs of spaces collapse into one, so padded columns read as 1000000001 2.20, and
            // then the row's check state is appended.
            return Enumerable.Range(0, list.Items.Count)
                .Select(i => Regex.Replace(list.Items[i].ToString().Trim(), " +", " ") + " " + list.GetItemCheckState(i)).ToArray();
        }

        /// <summary>
        /// When the next modal dialog shows, hands it to read and closes it with OK.
        /// </summary>
        private static void AnswerDialog(Action<Form> read)
        {
            // A timer on the window thread keeps ticking inside the dialog's own modal loop, so it
            // can find and close the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog == null)
                    return;
                // The timer is disposed at the first dialog found, so each call answers only one
                // dialog.
                timer.Dispose();
                read(dialog);
                // Setting DialogResult closes the modal dialog with OK and returns control to the
                // handler that showed it.
                dialog.DialogResult = DialogResult.OK;
            };
            timer.Start();
        }

        /// <summary>
        /// The text of Mono's message box.
        /// </summary>
        private static string MessageText(Form messageBox)
        {
            // Reads a private instance field of the message box form.
            return (string)messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);
        }

        private static void WndProc(Form form, int msg, int wParam)
        {
            // Builds the message with the given wParam and a zero lParam.
            var args = new object[] { Message.Create(form.Handle, msg, (IntPtr)wParam, IntPtr.Zero) };
            // WndProc is protected on Form, so it is reached by reflection; the form's own
            // override receives the message.
            typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static void Handler(Form form, string name, object sender, EventArgs e)
        {
            // The handlers are private; the sender and event arguments are passed as the form
            // itself would pass them.
            typeof(NoahLinkWirelessUpgraderMainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new[] { sender, e });
        }

        private static T Get<T>(Form form, string field)
        {
            // Reads a private instance field of the form by name; the cast fails if the field's
            // type is not T.
            return (T)typeof(NoahLinkWirelessUpgraderMainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
