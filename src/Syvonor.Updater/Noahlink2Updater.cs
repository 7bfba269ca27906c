/*
 * Drives a firmware update of a USB-attached Noahlink2 device through BleControllerImpl and
 * reports progress through the Progress event. RunNoahlink2UpdaterAsync finds the device path if
 * none was given, then runs the stages: reset and connect, a version read, a check that image 0 is
 * confirmed, erase and write of every firmware region, mark pending, reboot, reconnect with
 * retries, a major/minor version check and image confirmation. Progress is counted in cost units:
 * _updateStage grows as work is done and GetPercentage divides it by _updateCost. On success and
 * on failure, the device is disconnected and the shared controller state released at the end.
 */
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Core;
using Syvonor.Device;
using Syvonor.Logging;
using Syvonor.Updater.Controllers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Updater
{
    [ExcludeFromCodeCoverage]
    public class Noahlink2Updater : IProgress
    {
        /// <summary>
        /// Null while disconnected; IsConnected and ConnectToDeviceAsync depend on that.
        /// </summary>
        private BleControllerImpl BleController;
        private readonly Noahlink2UpdateData _updateData;
        private readonly Version _updateVersion;
        /// <summary>
        /// May be null at construction; the run then looks up the single attached device and keeps
        /// that path.
        /// </summary>
        private string _devicePath;
        private readonly TimeKeeper _timeKeeper;

        public event AsyncEventHandler<Airlink2UpdateProgressEventArgs> Progress;

        /// <summary>
        /// _updateCost is the total work in units and _updateStage the work done; both are reset at
        /// the start of each run.
        /// </summary>
        private int _updateCost;
        private int _updateStage;
        /// <summary>
        /// Last reported operation, message and level, reused by the overloads that omit them.
        /// </summary>
        private string _prevOperation;
        private string _prevMessage;
        private LogLevel _prevLogLevel;

        private bool IsConnected => BleController != null;

        // Logger =========
        private static ILogger Logger => LogManager.GetLogger<Noahlink2Updater>();

        /// <summary>
        /// Update data may be null here, but a run then throws InvalidOperationException.
        /// </summary>
        public Noahlink2Updater(Version updateVersion, Noahlink2UpdateData updateData, string devicePath)
        {
            _devicePath = devicePath;
            _timeKeeper = new TimeKeeper();
            ValidateUpdateData(updateData);
            _updateData = updateData;
            _updateVersion = updateVersion;
        }

        public async Task RunNoahlink2UpdaterAsync(bool forceFullUpdate, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogLifetimeApiCall(Logger, "RunNoahlink2Updater(forceFullUpdate: {0})", forceFullUpdate);

            if (_updateData == null)
            {
                throw new InvalidOperationException("Update should be specified");
            }

            if (_devicePath == null)
            {
                var deviceFinder = new UsbBusDeviceDetectHelper();
                _devicePath = deviceFinder.FindExactlyOneDevice();
            }

            _updateCost = 0;
            _updateStage = 0;

            try
            {
                // This first report also sets _prevOperation, which the format-only
                // UpdateReportProgressAsync overload used while connecting requires.
                await ReportProgressAsync("Update started", LogLevel.Info, _updateStage, "Airlink2 C/S update started", cancellationToken).ConfigureAwait(false);
                await RunNoahlink2UpdaterProcessAsync(cancellationToken).ConfigureAwait(false);
                await UpdateReportProgressSetMaxAsync("Update completed", "The device was successfully updated", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Update Error: {0}", ex.Message);
                // Error level sets IsError on the event args because it is at least Warn; the
                // original exception is then rethrown with its stack trace kept.
                await UpdateReportErrorProgressSetMaxAsync("Unexpected Error", "There was an unexpected error when updating the device : {0}", cancellationToken, ex.Message).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            finally
            {
                // Runs on success and on failure: closes the controller, then CloseDown disposes
                // the static device and factory so a later run starts from scratch.
                await DisconnectDeviceAsync(cancellationToken).ConfigureAwait(false);
                BleControllerImpl.CloseDown();
            }

            // Reached only when the run did not throw.
            Logger.Debug("Updater timings:\n{0}", _timeKeeper);
        }

        private async Task RunNoahlink2UpdaterProcessAsync(CancellationToken cancellationToken)
        {
            using (_timeKeeper.Add("InitializeControllers", true))
            {
                await InitializeControllerAsync(cancellationToken).ConfigureAwait(false);
            }

            var totalFirmwareSize = UpdateData.TotalLength(_updateData.NrfFirmware);

            // Cost model: 4000 units for the fixed stages plus 4 per firmware byte. Example: 10000
            // bytes give 44000; after init (1000), erasing adds about 10000 and writing 10000, so
            // the write ends near 21000, about 47%.
            _updateCost = 4000;
            _updateCost += 4 * totalFirmwareSize;

            using (BleController.DisableReader())
            {
                if (IsConnected)
                {
                    await UpdateReportProgressAsync("#1 - Init", "request firmware version: hci_command_firmware_version", cancellationToken).ConfigureAwait(false);

                    using (_timeKeeper.Add("#1 Init", true))
                    {
                         await BleController.Noahlink2GetVersionAsync(cancellationToken).ConfigureAwait(false);
                        _updateStage += 1000;
                    }
                }

                using (_timeKeeper.Add("#2 Verify update possible", true))
                {
                    // int.Parse throws if the property is not a number, which ends the run through
                    // the error path; any value other than 1 reboots the device and aborts before
                    // anything is erased.
                    var val = int.Parse(await BleController.Noahlink2PropGetAsync("img/0/confirmed", cancellationToken).ConfigureAwait(false));
                    if (val != 1)
                    {
                        await BleController.Noahlink2RebootAsync(cancellationToken).ConfigureAwait(false);
                        throw new UpdaterException("Update not possible at this time.");
                    }
                }

                TimeSpan lastStageCost;
                Version version;
                using (_timeKeeper.Add("#2 Verify update possible", true))
                {
                    var ignore = await BleController.Noahlink2PropGetAsync("img/0/version", cancellationToken).ConfigureAwait(false) +
                                 await BleController.Noahlink2PropGetAsync("img/1/version", cancellationToken).ConfigureAwait(false);
                }

                await UpdateReportProgressAsync("#3 - NRF Update", "Write and verify firmware", cancellationToken).ConfigureAwait(false);
                using (_timeKeeper.Add("UpdateNrfFirmware - Update firmware", true))
                {
                    await UpdateNrfFirmwareAsync(_updateData.NrfFirmware, cancellationToken).ConfigureAwait(false);
                }
                lastStageCost = _timeKeeper.IterateResults().Last().Elapsed;

                // Retry budget is ten times the duration of the last TimeKeeper result, the
                // firmware write, spread over 100 attempts; e.g. a 5 s write gives 50000 ms, so
                // each failed reconnect sleeps 500 ms.
                int expectedRebootTime = (int)(lastStageCost.TotalMilliseconds * 10);

                await UpdateReportProgressAsync("#4 - NRF Update", "Mark software as pending", cancellationToken).ConfigureAwait(false);
                using (_timeKeeper.Add("UpdateNrfFirmware - Mark as pending", true))
                {
                    await BleController.Noahlink2MarkAsPendingAsync(cancellationToken).ConfigureAwait(false);
                    _updateStage += 1000;
                }

                await UpdateReportProgressAsync("#5 - NRF Update", "Reboot", cancellationToken).ConfigureAwait(false);
                using (_timeKeeper.Add("UpdateNrfFirmware - Reboot request", true))
                {
                    await BleController.Noahlink2RebootAsync(cancellationToken).ConfigureAwait(false);
                    _updateStage += 1000;
                }

                await UpdateReportProgressAsync("#6 - NRF Update", "Waiting for device...", cancellationToken).ConfigureAwait(false);
                // The old controller is closed before the wait so the reconnect below can create a
                // new one; ConnectToDeviceAsync throws while one is still set.
                await DisconnectDeviceAsync(cancellationToken).ConfigureAwait(false);
                Thread.Sleep(1000);
                using (_timeKeeper.Add("UpdateNrfFirmware - Waiting for rebooted device", true))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            // Reconnects without a reset; on success the stage jumps to 1000 units
                            // short of the total.
                            await ConnectToDeviceAsync(false, cancellationToken).ConfigureAwait(false);
                            _updateStage = _updateCost - 1000;
                            break;
                        }
                        catch
                        {
                            await DisconnectDeviceAsync(cancellationToken).ConfigureAwait(false);
                            Thread.Sleep(expectedRebootTime / 100);
                            // Each failed attempt adds 2% of the firmware byte count in integer
                            // steps, e.g. 200 units for 10000 bytes; a firmware under 100 bytes
                            // adds nothing.
                            _updateStage += totalFirmwareSize / 100 * 2;
                            await UpdateReportProgressAsync("#7 - NRF Update", "Waiting for device...", cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                // All 100 attempts failed, leaving BleController null.
                if (!IsConnected)
                {
                    throw new UpdaterException("The device failed to reboot on time.");
                }

                version = await BleController.Noahlink2GetVersionAsync(cancellationToken, true).ConfigureAwait(false);
                // Only major and minor must match the expected version; build and revision
                // differences are accepted.
                if (_updateVersion.Major != version.Major || _updateVersion.Minor != version.Minor)
                {
                    throw new UpdaterException("The device rejected the firmware image version.");
                }

                // The image is confirmed only after the rebooted device reports the expected
                // version; the stage then equals the cost, i.e. 100%.
                await BleController.Noahlink2ConfirmImageAsync(cancellationToken).ConfigureAwait(false);
                _updateStage = _updateCost;
            }
        }

        private async Task NoahlinkWriteFlashAsync(byte flashAreaId, int address, IReadOnlyCollection<byte> data, CancellationToken cancellationToken)
        {
            // Writes in 250-byte chunks, the largest whose length byte (5 + payload) fits in one
            // byte; the last chunk carries the remainder, e.g. 1000 bytes give 4 chunks and 1010
            // give 5, with 10 in the last.
            for (int i = 0; i < data.Count; i += 250)
            {
                var chunkSize = Math.Min(data.Count - i, 250);
                var chunk = data.Skip(i).Take(chunkSize).ToArray();

                await UpdateReportProgressAsync("Flash write", "Writing at {0}", cancellationToken, address).ConfigureAwait(false);

                if (!await BleController.Noahlink2FlashWriteAsync(flashAreaId, address + i, chunk, cancellationToken).ConfigureAwait(false))
                {
                    throw new UpdaterException("Error writing NRF firmware");
                }
                // Adds the written bytes, the second of the two per-byte unit sets that the cost
                // model counts for erase and write.
                _updateStage += chunkSize;
            }
        }

        private async Task UpdateNrfFirmwareAsync(IEnumerable<UpdateData> firmwareUpdates, CancellationToken cancellationToken)
        {
            using (BleController.DisableReader())
            {
                foreach (var update in firmwareUpdates)
                {
                    var firmwareAddress = update.Address;
                    var firmware = update.Data;

                    // Erases in 4096-byte steps, always requesting a full 4096 even for a shorter
                    // tail, but counts only the region's own bytes toward progress. Example: 10000
                    // bytes at A erase A, A+4096 and A+8192, adding 4096, 4096 and 1808.
                    for (int i = 0; i < firmware.Count;)
                    {
                        var chunkSize = Math.Min(4096, firmware.Count - i);

                        await UpdateReportProgressAsync("Flash erase", "Erasing at {0}", cancellationToken, update.Address).ConfigureAwait(false);

                        if (!await BleController.Noahlink2FlashEraseAsync(2, firmwareAddress + i, 4096, cancellationToken).ConfigureAwait(false))
                        {
                            throw new UpdaterException("Error erasing NRF firmware pages");
                        }

                        i += chunkSize;
                        _updateStage += chunkSize;
                    }

                    // Each region is fully erased before any of it is written.
                    await NoahlinkWriteFlashAsync(2, firmwareAddress, firmware, cancellationToken).ConfigureAwait(false);

                    await ReportSameProgressAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task InitializeControllerAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("InitializeController()");

            await ConnectToDeviceAsync(doReset: true, cancellationToken).ConfigureAwait(false);
        }

        private async Task ConnectToDeviceAsync(bool doReset, CancellationToken cancellationToken)
        {
            // Only one controller at a time; callers must disconnect first.
            if (BleController != null)
            {
                throw new UpdaterException("Already connected");
            }

            await DisconnectDeviceAsync(cancellationToken).ConfigureAwait(false);

            await UpdateReportProgressAsync("Connecting to Noahlink device", cancellationToken).ConfigureAwait(false);

            // The updater itself is handed in as the controller's IProgress.
            BleController = await BleControllerImpl.CreateAsync(this, doReset, _devicePath, cancellationToken).ConfigureAwait(false);
        }

        private async Task DisconnectDeviceAsync(CancellationToken cancellationToken)
        {
            // Does nothing when already disconnected, so it can run repeatedly, e.g. in the run's
            // finally block after a failed reconnect loop.
            if (BleController != null)
            {
                await UpdateReportProgressAsync( "Closing Noahlink device", cancellationToken).ConfigureAwait(false);
                BleController.Dispose();
                BleController = null;
            }
        }

        /// <inheritdoc />
        public async Task ReportProgressAsync(string operation, LogLevel logLevel, int percentComplete, string format, CancellationToken cancellationToken, params object[] args)
        {
            // Stores operation, message and level before raising the event so later overloads can
            // reuse them; percentages outside 0 to 100 throw from the event args constructor.
            string message = string.Format(format, args);
            _prevOperation = operation;
            _prevMessage = message;
            _prevLogLevel = logLevel;

            Logger.Log(logLevel, operation + ": " + message);

            if (Progress != null)
            {
                // Levels at Warn or above mark the update as an error for subscribers.
                await Progress(this, new Airlink2UpdateProgressEventArgs(operation, message, percentComplete, logLevel >= LogLevel.Warn), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task UpdateReportProgressAsync(string operation, string format, CancellationToken cancellationToken, params object[] args)
        {
            await ((IProgress)this).ReportProgressAsync(operation, LogLevel.Debug, GetPercentage(), format, cancellationToken, args).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task UpdateReportProgressAsync(string format, CancellationToken cancellationToken, params object[] args)
        {
            // Needs an earlier report to have set the operation.
            if (_prevOperation == null)
            {
                throw new InvalidOperationException("ReportProgress must be called operation and message first");
            }

            await ((IProgress)this).ReportProgressAsync(_prevOperation, LogLevel.Debug, GetPercentage(), format, cancellationToken, args).ConfigureAwait(false);
        }

        /// <inheritdoc />
        async Task IProgress.UpdateReportProgressSetMaxAsync(CancellationToken cancellationToken)
        {
            // Repeats the last operation and message at 100%, keeping their level.
            await ((IProgress)this).ReportProgressAsync(_prevOperation, _prevLogLevel, 100, _prevMessage, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Re-sends the last message with the current percentage and a " (UI update)" suffix, then
        /// restores the stored message so the suffix does not pile up on the next repeat.
        /// </summary>
        private async Task ReportSameProgressAsync(CancellationToken cancellationToken)
        {
            string prevMsg = _prevMessage;
            await ReportProgressAsync(_prevOperation, _prevLogLevel, GetPercentage(), prevMsg + " (UI update)", cancellationToken).ConfigureAwait(false);
            _prevMessage = prevMsg;
        }

        private async Task UpdateReportProgressSetMaxAsync(string operation, string format, CancellationToken cancellationToken, params object[] args)
        {
            await ((IProgress)this).ReportProgressAsync(operation, LogLevel.Debug, 100, format, cancellationToken, args).ConfigureAwait(false);
        }

        private async Task UpdateReportErrorProgressSetMaxAsync(string operation, string format, CancellationToken cancellationToken, params object[] args)
        {
            await ((IProgress)this).ReportProgressAsync(operation, LogLevel.Error, 100, format, cancellationToken, args).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Returns 0 until a cost is set, as for the start report of each run; otherwise it
        /// truncates, e.g. 21000 of 44000 gives 47.
        /// </summary>
        private int GetPercentage()
        {
            if (_updateCost <= 0)
            {
                return 0;
            }

            return (int)(100.0 * _updateStage / _updateCost);
        }

        /// <summary>
        /// Null update data passes here and is rejected when the run starts; non-null data must
        /// carry NrfFirmware.
        /// </summary>
        private static void ValidateUpdateData(Noahlink2UpdateData updateData)
        {
            if (updateData == null)
            {
                return;
            }

            if (updateData.NrfFirmware == null)
            {
                throw new ArgumentNullException(nameof(updateData), $"{nameof(Noahlink2UpdateData.NrfFirmware)} cannot be NULL");
            }
        }
    }
}
