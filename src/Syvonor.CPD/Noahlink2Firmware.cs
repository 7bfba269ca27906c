/*
 * Decides whether a firmware image suits the attached NoahLINK Wireless adapter and applies it.
 * The file-path overloads read the whole file into bytes and hand it to the byte-array overloads,
 * which do the real work. Those overloads reject adapters whose PIC info is missing or not BLE,
 * unpack the image with ImgFileLoader and compare its version with the installed one.
 * DoUpdateAsync closes the device and runs Noahlink2Updater against the device path, passing
 * progress events on to the caller's callback as status codes. Afterwards it reopens the device if
 * it had been initialized and invalidates the device info, whether the update worked or failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Helpers;
using Syvonor.Core.Device;
using Syvonor.Logging;
using Syvonor.Updater;

namespace Syvonor.CPD
{
    internal class Noahlink2Firmware : IFirmware
    {
        private readonly IPicInfo _picInfo;
        private readonly DeviceInfo _deviceInfo;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IDevice _device;
        private static ILogger Logger => LogManager.GetLogger<Noahlink2Firmware>();

        internal bool AllowDowngrade { get; set; }

        /// <summary>
        /// False when no PIC info was passed in, so a null picInfo makes every check and update
        /// path refuse the adapter.
        /// </summary>
        private bool IsCompatibleAirLink => _picInfo != null && _picInfo.IsBle;

        /// <summary>
        /// picInfo may be null, but deviceInfo and device are required and throw
        /// ArgumentNullException when missing.
        /// </summary>
        internal Noahlink2Firmware(IPicInfo picInfo, DeviceInfo deviceInfo, IDevice device)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }
            _picInfo = picInfo;
            _deviceInfo = deviceInfo;
            _device = device ?? throw new ArgumentNullException(nameof(device));
        }

        public bool ShouldUpdateTo(string updFilename)
        {
            if (updFilename == null)
            {
                throw new ArgumentNullException(nameof(updFilename));
            }

            // Short-circuits, so an incompatible adapter returns false without the file being
            // read.
            return IsCompatibleAirLink
                   && ShouldUpdateTo(File.ReadAllBytes(updFilename));
        }

        public bool ShouldUpdateTo(byte[] updManifest)
        {
            if (updManifest == null)
            {
                throw new ArgumentNullException(nameof(updManifest));
            }

            if (!IsCompatibleAirLink)
            {
                return false;
            }
            // Only the Version of the unpacked image is used to decide.
            var result = ImgFileLoader.ImgUpdateData(updManifest);
            return IsUpdateApplicable(_picInfo, _deviceInfo, result.Version);
        }

        public async Task DoUpdateAsync(string updFilename, UpdateProgressCallbackAsync updateCallback,
            CancellationToken cancellationToken)
        {
            if (updFilename == null)
            {
                throw new ArgumentNullException(nameof(updFilename));
            }

            CheckCompatibleAirLink();
            await DoUpdateAsync(File.ReadAllBytes(updFilename), updateCallback, cancellationToken).ConfigureAwait(false);
        }

        public async Task DoUpdateAsync(byte[] updContent, UpdateProgressCallbackAsync updateCallback,
            CancellationToken cancellationToken)
        {
            if (updContent == null)
            {
                throw new ArgumentNullException(nameof(updContent));
            }

            if (updateCallback == null)
            {
                // A null callback becomes a no-op so the progress handler can always await it.
                updateCallback = (_, __, ___) => Task.CompletedTask;
            }

            CheckCompatibleAirLink();
            var unpacked = ImgFileLoader.ImgUpdateData(updContent);

            // When AllowDowngrade is set, the version check is skipped entirely and any image is
            // flashed.
            if (!IsUpdateApplicable(_picInfo, _deviceInfo, unpacked.Version) && !AllowDowngrade)
            {
                throw new FirmwareUpdateException("Update not applicable");
            }

            // The state is captured before Close so that the finally block can restore it.
            var deviceWasInitialized = _device.IsInitialized;
            _device.Close();

            var updater = new Noahlink2Updater(unpacked.Version, unpacked.UpdateData, _device.DevicePath);
            AsyncEventHandler<Airlink2UpdateProgressEventArgs> onUpdateProgress = async (sender, args, eventCancellationToken) =>
            {
                // Status codes are -1 on error, 1 once PercentageComplete reaches 100, and 0
                // otherwise. For example, a 100% event without an error gives 1.
                var statusCode = 0;
                if (args.IsError)
                {
                    statusCode = -1;
                }
                else
                {
                    if (args.PercentageComplete >= 100)
                    {
                        statusCode = 1;
                    }
                }

                // Uses the cancellation token passed to DoUpdateAsync, not the token carried by
                // the event.
                await InvokeUserCallbackAsync(updateCallback, args.PercentageComplete, statusCode, cancellationToken)
                    .ConfigureAwait(false);
            };
            updater.Progress += onUpdateProgress;

            try
            {
                await updater.RunNoahlink2UpdaterAsync(true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Every failure from the updater, including cancellation, reaches the caller as an
                // UpdaterException wrapping the original.
                throw new UpdaterException("Update failed", e);
            }
            finally
            {
                // Runs after success or failure: it unhooks the handler, reinitializes the device
                // if it was initialized before, and invalidates the device info.
                updater.Progress -= onUpdateProgress;
                if (deviceWasInitialized)
                    _device.Initialize();

                _deviceInfo.Invalidate();
            }
        }

        private static async Task InvokeUserCallbackAsync(UpdateProgressCallbackAsync callback, int percentage, int statusCode, CancellationToken cancellationToken)
        {
            try
            {
                // Completion is always reported as exactly 100, so a 105% event reaches the
                // callback as 100.
                if (statusCode == 1)
                {
                    percentage = 100;
                }
                await callback(percentage, statusCode, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Callback exceptions are logged and swallowed, so a faulty callback cannot abort
                // the update.
                Logger.Error(e, "Exception in User Updater-Callback handler : {0}", e.Message);
            }
        }

        private static bool IsUpdateApplicable(IPicInfo picInfo, DeviceInfo deviceInfo, Version updateVersion)
        {
            // An image applies if it is newer, or if the installed major version is above 2.
            // Installed 2.5 with image 2.4 gives false, while installed 3.0 with image 2.0 gives
            // true.
            return picInfo == null || updateVersion > picInfo.Version || picInfo.Version.Major > 2;
        }

        private void CheckCompatibleAirLink()
        {
            if (!IsCompatibleAirLink)
            {
                // The message is logged before the same text is thrown as FirmwareUpdateException.
                const string msg = "Not a compatible NoahLINK Wireless";
                Logger.Error(msg);

                throw new FirmwareUpdateException(msg);
            }
        }
    }
}
