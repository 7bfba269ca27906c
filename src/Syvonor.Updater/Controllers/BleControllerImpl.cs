/*
 * Sends framed flash, property, reboot and confirm commands to a USB-attached BLE controller and
 * checks each reply. CreateAsync opens a process-wide USB device and Nibelung factory held in
 * static fields, optionally resets the controller, connects it, and wraps the factory's controller
 * in an instance. Each command method packs an opcode, a length byte and its fields with
 * StructPack, sends them through AirLink, reads the reply buffer and passes it to
 * ValidateResponse, which throws UpdaterException on a missing, short, mismatched or
 * unacknowledged reply. Dispose stops the reader and closes the device but keeps the statics;
 * CloseDown releases them.
 */
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Device.USB;
using Syvonor.Logging;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Updater.Controllers
{
    [ExcludeFromCodeCoverage]
    internal class BleControllerImpl : IDisposable
    {
        private readonly IBleHostController _bleHostController;
        private readonly IProgress _progress;

        // Keep these static to make process-lived code
        private static string _devicePath;
        private static StandardUsbDevice _device;
        /// <summary>
        /// Created with disposeDevice false, so CloseDown disposes the device and the factory
        /// separately.
        /// </summary>
        private static INibelungAbstractFactory _factory;

        private static ILogger Logger => LogManager.GetLogger<BleControllerImpl>();

        private BleControllerImpl(IBleHostController bleHostController, IProgress progress)
        {
            _bleHostController = bleHostController;
            _progress = progress;
        }

        /// <summary>
        /// Reuses the static device and factory when present; Initialize runs on every call,
        /// including after Dispose has closed the device.
        /// </summary>
        public static async Task<BleControllerImpl> CreateAsync(IProgress progress, bool doReset, string devicePath, CancellationToken cancellationToken)
        {
            if (_devicePath == null)
            {
                _devicePath = devicePath;
                _device = new StandardUsbDevice(_devicePath, UpdaterSettings.UsbReadPipeTimeout, UpdaterSettings.UsbWritePipeTimeout);
            }

            _device.Initialize();

            if (_factory == null)
            {
                var nibelungOptions = new NibelungOptionsBuilder()
                    .WithL2CapSignallingMode(L2CapSignallingMode.Off)
                    .WithoutFeatures(FeatureFlags.ConnectionMonitoring)
                    .WithFeatures(FeatureFlags.UserRequestTerminate).Build();
                _factory = NibelungAbstractFactory.Create(_device, disposeDevice: false, nibelungOptions);
            }

            if (doReset)
            {
                // A controller reset is necessary
                var cmdReset = StructPack.Pack("BHB", HciPacketType.Command, CommandOpcode.Reset, 0x00);
                await _factory.Controller.AirLink.SendAirLinkCommandAsync(cancellationToken, cmdReset).ConfigureAwait(false);

                // Wait for reboot
                Thread.Sleep(200);

                // Empties the AirLink read buffer after the reset so leftover bytes are not taken
                // as the reply to a later command.
                _factory.Controller.AirLink.AirLinkReadFlushBuffer();
            }

            await _factory.Controller.ConnectAndInitializeAsync(cancellationToken).ConfigureAwait(false);

            // Every instance created between CloseDown calls shares the one static factory's
            // controller and so talks to the same device.
            return new BleControllerImpl(_factory.Controller, progress);
        }

        public DisableReaderThread DisableReader()
        {
            // Callers hold the returned scope in a using block; every command below runs inside
            // one, so it is disposed even when validation throws.
            return new DisableReaderThread(_bleHostController);
        }

        public async Task<Version> Noahlink2GetVersionAsync(CancellationToken cancellationToken, bool forceReload = false)
        {
            using (DisableReader())
            {
                return await _bleHostController.AirLink.GetNrfVersionAsync(cancellationToken, forceReload).ConfigureAwait(false);
            }
        }

        public async Task<byte[]> Noahlink2FlashReadAsync(byte flashAreaId, int address, byte numberOfBytesToRead, CancellationToken cancellationToken)
        {
            using (DisableReader())
            {
                // Length byte 6 counts area id (1), byte count (1) and address (4).
                // ValidateResponse gets 3 + n, so a valid reply holds at least 6 + n bytes, and
                // the n data bytes are copied from offset 3.
                var bytes = StructPack.Pack("BB BBI", OpCode.NoahlinkFlashRead, (byte)0x06, flashAreaId, numberOfBytesToRead, address);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, bytes.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkFlashRead, (byte)(3 + numberOfBytesToRead), ret);
                var data = new byte[numberOfBytesToRead];
                Array.Copy(ret, 3, data, 0, numberOfBytesToRead);
                return data;
            }
        }

        public async Task<bool> Noahlink2FlashWriteAsync(byte flashAreaId, int address, byte[] bytes, CancellationToken cancellationToken)
        {
            using (DisableReader())
            {
                // Length covers area id (1) and address (4) plus the payload; a 250-byte chunk, as
                // the updater sends, gives 255, so payloads above 250 bytes do not fit the length
                // byte.
                var lenbytes = (byte)(5 + bytes.Length);

                var command = StructPack.Pack("BB BIb", OpCode.NoahlinkFlashWrite, lenbytes, flashAreaId, address, bytes);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                // With a length of 0x03, ValidateResponse requires a reply of at least 6 bytes.
                ValidateResponse((byte)OpCode.NoahlinkFlashWrite, 0x03, ret);
                return true;
            }
        }

        public async Task<bool> Noahlink2FlashEraseAsync(byte flashAreaId, int address, int size, CancellationToken cancellationToken)
        {
            using (DisableReader())
            {
                // 9 = area id (1) + address (4) + size (4).
                var lenBytes = (byte)9;

                var command = StructPack.Pack("BB BII", OpCode.NoahlinkFlashErase, lenBytes, flashAreaId, address, size);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkFlashErase, 0x03, ret);
                return true;
            }
        }

        public async Task<bool> Noahlink2MarkAsPendingAsync(CancellationToken cancellationToken)
        {
            using (new DisableReaderThread(_bleHostController))
            {
                var command = StructPack.Pack("BB", OpCode.NoahlinkMarkPending, 0x00);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkMarkPending, 0x03, ret);
                return true;
            }
        }

        public async Task<bool> Noahlink2ConfirmImageAsync(CancellationToken cancellationToken)
        {
            using (new DisableReaderThread(_bleHostController))
            {
                var command = StructPack.Pack("BB", OpCode.NoahlinkConfirm, 0x00);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);

                // Unlike the other commands, confirmation polls the read buffer until a non-empty
                // reply arrives, cancellation is requested or the stopwatch's Seconds component
                // reaches 20; a null or empty result then fails in ValidateResponse.
                byte[] ret = null;
                var sw = Stopwatch.StartNew();
                while ((ret == null || ret.Length == 0) && sw.Elapsed.Seconds < 20 && !cancellationToken.IsCancellationRequested)
                {
                    ret = _bleHostController.AirLink.AirLinkReadBuffer();
                }
                sw.Stop();
                ValidateResponse((byte)OpCode.NoahlinkConfirm, 0x03, ret);
                return true;
            }
        }

        public async Task<bool> Noahlink2RebootAsync(CancellationToken cancellationToken)
        {
            using (new DisableReaderThread(_bleHostController))
            {
                var command = StructPack.Pack("BB", OpCode.NoahlinkReboot, 0x00);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkReboot, 0x03, ret);
                return true;
            }
        }

        public async Task<bool> Noahlink2PropSetAsync(string property, string value, CancellationToken cancellationToken)
        {
            using (new DisableReaderThread(_bleHostController))
            {
                // Payload is property, '=', value and a trailing zero; the length adds 2 for those
                // two bytes, e.g. "a" and "1" give 1 + 2 + 1 = 4.
                var command = StructPack.Pack("BBsBsB", OpCode.NoahlinkProp, property.Length + 2 + value.Length, property, '=', value, 0x00);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkProp, 0x03, ret);
                return true;
            }
        }

        public async Task<string> Noahlink2PropGetAsync(string property, CancellationToken cancellationToken)
        {
            using (new DisableReaderThread(_bleHostController))
            {
                // A get sends only the property name and a trailing zero, so the length is name
                // length + 1, e.g. "img/0/version" (13 characters) gives 14.
                var command = StructPack.Pack("BBbB", OpCode.NoahlinkProp, property.Length + 1, Encoding.ASCII.GetBytes(property), 0x00);
                await _bleHostController.AirLink.SendAirLinkCommandAsync(cancellationToken, command.ToArray()).ConfigureAwait(false);
                var ret = _bleHostController.AirLink.AirLinkReadBuffer();
                ValidateResponse((byte)OpCode.NoahlinkProp, 0x03, ret);
                // Reply byte 2 holds the value length, and the ASCII value follows from offset 3.
                return Encoding.ASCII.GetString(ret.Skip(3).Take(ret[2]).ToArray());
            }
        }

        // Static ======================================================

        public static void ValidateResponse(byte opcode, byte length, byte[] data)
        {
            // Checks run in order: null reply, fewer than 3 + length bytes, byte 0 not echoing the
            // command opcode, byte 1 not 0x01 (the ACK); the first failing check throws.
            if (data == null)
            {
                throw new UpdaterException("No data returned. Possible timeout.");
            }

            if (data.Length < 3 + length)
            {
                throw new UpdaterException("Not enough data was returned. Corruption.");
            }

            if (data[0] != opcode)
            {
                throw new UpdaterException("Response contained the wrong opcode. Expected: 0x{0:X}. Found 0x{1:X}", opcode, data[0]);
            }

            if (data[1] != 0x01)
            {
                throw new UpdaterException("There was no ACK in the response.");
            }
        }

        /// <summary>
        /// Releases the static device and factory and clears the path so the next CreateAsync
        /// builds fresh ones for the path it is given; each field is null-checked, so repeated
        /// calls do nothing more.
        /// </summary>
        public static void CloseDown()
        {
            if (_device != null)
            {
                _device.Dispose();
                _device = null;
            }
            if (_factory != null)
            {
                _factory.Dispose();
                _factory = null;
            }
            _devicePath = null;
        }

        // Misc ====================================================================================================

        public void Dispose()
        {
            // Stops the HCI reader and closes the device but leaves the static device and factory
            // in place, so CreateAsync can reconnect without rebuilding them.
            _factory.Controller.Hci.StopReader();
            _device.Close();
        }

        /// <summary>
        /// Command opcodes; a valid reply echoes the same value in its first byte.
        /// </summary>
        private enum OpCode : byte
        {
            NoahlinkFlashRead = 0x51,
            NoahlinkFlashWrite = 0x52,
            NoahlinkFlashErase = 0x53,
            NoahlinkProp = 0x54,
            NoahlinkMarkPending = 0x58,
            NoahlinkReboot = 0x59,
            NoahlinkConfirm = 0x5A,
        }
    }
}
