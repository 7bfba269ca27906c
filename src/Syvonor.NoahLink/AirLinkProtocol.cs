using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Syvonor.Communication.Base;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.CPD;
using Syvonor.Logging;

namespace Syvonor.NoahLink
{
    /// <summary>
    ///     Responsible for messaging with the AirLink protocol.
    /// </summary>
    public class AirLinkProtocol : IAirLinkProtocol
    {
        /// <summary>
        /// Looked up through LogManager on every access rather than held in a static field.
        /// </summary>
        private static ILogger Logger
        {
            get { return LogManager.GetLogger<AirLinkProtocol>(); }
        }

        /// <summary>
        /// One shared zero-length array stands for "nothing read". Callers test Length == 0, never
        /// null.
        /// </summary>
        private static readonly byte[] EmptyBuffer = new byte[0];


        private readonly IDevice _device;
        /// <summary>
        /// Compared with the second byte of a reply whose first byte echoes the opcode.
        /// </summary>
        private const byte Ack = 0x01;
        private const byte Nack = 0x00;

        /// <summary>
        /// Flash-read replies carry this many bytes before the payload. ReadFlashPageAsync skips
        /// them, and ReadFlashSmallDirectAsync adds them to its minimum length.
        /// </summary>
        private const int ReadFlashResponseHeaderLength = 3;
        /// <summary>
        /// Largest payload per page request. ReadFlashAsync splits larger reads into chunks this
        /// size, e.g. 120 bytes become 55, 55 and 10.
        /// </summary>
        private const byte ReadFlashPageMaxPayloadLength = 55;

        /// <summary>
        /// Applied only to the pre-reboot flush when withShortTimeout is set, so each empty read
        /// there ends after 100 ms.
        /// </summary>
        private static readonly TimeSpan RebootFlushTimeout = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Set after the flush and before the reboot command, so the wait for its ACK or NACK can
        /// last up to 2.5 s per read.
        /// </summary>
        private static readonly TimeSpan RebootTimeout = TimeSpan.FromMilliseconds(2500);
        /// <summary>
        /// Used for the PIC firmware and AirLink 2+ NRF version replies, inside a
        /// TemporaryReadTimeout block.
        /// </summary>
        private static readonly TimeSpan FirmwareVersionReadTimeout = TimeSpan.FromMilliseconds(3000);


        public IDevice Device
        {
            get { return _device; }
        }

        public AirLinkProtocol([NotNull] IDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
        }

        /// <summary>
        /// Always takes the AirLink 2+ path.
        /// </summary>
        public virtual async Task<Version> GetNrfVersionAsync(CancellationToken cancellationToken)
        {
            return await GetNrfVersionAsync(false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the version cannot be determined: a malformed legacy reply, a timeout,
        /// an unknown status or a NACK. Throws AirLinkException when an ACK carries a bad length
        /// byte.
        /// </summary>
        public virtual async Task<Version> GetNrfVersionAsync(bool airLink1, CancellationToken cancellationToken)
        {
            Logger.Debug("GetNrfVersion()");

            // Get the version
            var version = await GetNrfVersionInnerAsync(airLink1, cancellationToken).ConfigureAwait(false);

            // Log the result
            string versionString = version == null ? "<unknown>" : version.ToString();
            Logger.Debug("GetNrfVersion() result: " + versionString);
            return version;
        }

        /// <summary>
        /// The inner call throws AirLinkException on silence or NACK instead of returning null.
        /// </summary>
        public virtual async Task<PicVersionInfo> GetPicFirmwareInfoAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("GetPicFirmwareInfo()");

            // Get the version
            var version = await GetPicFirmwareInfoInnerAsync(cancellationToken).ConfigureAwait(false);

            // Log the result
            string versionString = version == null ? "<unknown>" : version.ToString();
            Logger.Debug("GetPicFirmwareInfo() result: " + versionString);
            return version;
        }


        /// <summary>
        /// Returns the single byte at index 3 of an acknowledged reply. Throws if the reply is
        /// missing, short, not acknowledged or has a bad length byte.
        /// </summary>
        public virtual async Task<int> GetHardwareVersionAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("GetHardwareVersion()");

            // Get version
            int version = await GetHardwareVersionInnerAsync(cancellationToken).ConfigureAwait(false);
            Logger.Debug(string.Format("GetHardwareVersion() result: {0}", version));
            return version;
        }

        /// <summary>
        /// Reads ten bytes from the flash address given by the command-configuration reply. Throws
        /// unless every one decodes to an ASCII digit.
        /// </summary>
        public async Task<string> GetPicSerialNumberAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("GetPicSerialNumber()");

            // Get the version
            var serial = await GetPicSerialNumberInnerAsync(cancellationToken).ConfigureAwait(false);

            // Log the result
            string name = serial ?? "<unknown>";
            Logger.Debug("GetPicSerialNumber() result: " + name);
            return serial;
        }

        /// <summary>
        ///     Sends a PIC NRF reboot command, flushes any cleanup garbage from the PIC reboot, and verifies the ACK from the PIC.
        ///     This is the safest and preferred method of rebooting the device to ensure solid communication between the NOAHlink
        ///     dongle and the device.
        /// </summary>
        /// <param name="withShortTimeout"></param>
        /// <param name="cancellationToken">Device reboot is a critical operation and may not be canceled.</param>
        public virtual async Task SafeRebootAsync(bool withShortTimeout, CancellationToken cancellationToken)
        {
            await
                InternalSafeRebootAsync(AirLinkOpcodes.NrfReboot, withShortTimeout, cancellationToken)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Same sequence as SafeRebootAsync, but the SoftReset opcode is also sent once before the
        /// flush.
        /// </summary>
        public virtual async Task SafeSoftRebootAsync(bool withShortTimeout, CancellationToken cancellationToken)
        {
            await InternalSafeRebootAsync(AirLinkOpcodes.SoftReset, withShortTimeout, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Performs a direct reboot of the device.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <para>
        /// This operation may cause failures on subsequent command operations.  Use this method only
        /// when you do not need to communicate with the device immediately following a reboot, otherwise
        /// use the SafeReboot method.
        /// </para>
        public virtual async Task DirectRebootAsync(CancellationToken cancellationToken)
        {
            // Reboot PIC
            Logger.Debug("DirectReboot()");
            // No reply is read here, so whatever the device answers stays in the read buffer for
            // the next read.
            await SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.NrfReboot).ConfigureAwait(false);

            // Mark device so that this rebooting sequence is not persued twice (BaseStation/Dongle)
            _device.WasRebooted = true;
        }


        /// <summary>
        ///     Sends a command buffer to the NOAHlink dongle.
        /// </summary>
        /// <param name="data"></param>
        public virtual async Task SendAirLinkCommandAsync(byte[] data, CancellationToken cancellationToken)
        {
            if (data == null) throw new ArgumentNullException("data");

            // The hex dump and the legacy mapping are only built when debug logging is on, because
            // both cost work on every send.
            if (Logger.IsDebugEnabled)
            {
                // Log to properly mapped file for high level log entries about HCI commands
                string sendCommandText = GetSendCommandText(data);
                Logger.Debug("#HCICOM# #SEND# HCI Send AirLink Command{0}:\r\n{1}",
                    sendCommandText,
                    data.ToHexString());

                Logger.Debug("#SPECIAL# SEND LEGACY {0}", DataLogMapper.SendLegacy(data));
            }

            // Send data
            await _device.WriteAsync(cancellationToken, data).ConfigureAwait(false);
        }

        /// <summary>
        ///     Reads the airlink data currently in the read buffer.
        /// </summary>
        public virtual byte[] AirLinkReadBuffer()
        {
            // A non-flush read, so received data also goes to the legacy log.
            Logger.Debug("AirLinkReadBuffer()");
            return AirLinkReadBufferInternal(false);
        }

        /// <summary>
        ///     Flushes the buffer by reading all of it until it is empty. Returns the last bit of data received.
        /// </summary>
        public virtual byte[] AirLinkFlushReadBuffer()
        {
            // Returns null when nothing was waiting. Only the last non-empty chunk is kept and
            // sent to the legacy log.
            Logger.Debug("AirLinkFlushReadBuffer()");
            byte[] readBuffer = null;

            // Keep reading the buffer until it is empty, keep the last chunk as buffer.
            while (true)
            {
                // flushOnly keeps each chunk out of the legacy log, so only the final chunk is
                // logged below.
                byte[] buffer = AirLinkReadBufferInternal(true);

                // The loop ends only on an empty read (a timeout or a null read), so how long it
                // runs depends on the device read timeout.
                if (buffer.Length == 0)
                {
                    break;
                }

                // Keep this simply for usage in legacy log
                readBuffer = buffer;
            }

            // Legacy logging statements via custom mapper
            LogReceivedData(readBuffer);

            // Return the last bit of the read buffer
            return readBuffer;
        }

        /// <summary>
        /// Like AirLinkFlushReadBuffer, but discards everything and writes no legacy log entry.
        /// </summary>
        public virtual void AirLinkFlushBuffer()
        {
            Logger.Debug("AirLinkFlushBuffer()");

            // Keep reading the buffer until it is empty.
            while (true)
            {
                byte[] buffer = AirLinkReadBufferInternal(true);

                if (buffer.Length == 0)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// A length of zero or less returns an empty array without touching the device. Each chunk
        /// is a separate request, so a read of n bytes makes ceil(n / 55) round trips.
        /// </summary>
        public async Task<byte[]> ReadFlashAsync(ushort address, int length, CancellationToken cancellationToken)
        {
            if (length > 65536)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            // Read until all is gone
            int bytesToRead = length;
            int readAddress = address;
            using (var stream = new MemoryStream())
            {
                while (bytesToRead > 0)
                {
                    // Never above 55, so the cast to byte cannot truncate.
                    byte chunkSize = (byte)Math.Min(ReadFlashPageMaxPayloadLength, bytesToRead);
                    byte[] chunk = await ReadFlashPageAsync((ushort)readAddress, chunkSize, cancellationToken)
                        .ConfigureAwait(false);

                    stream.Append(chunk);

                    bytesToRead -= chunkSize;
                    // The next chunk starts right after this one, e.g. address 0x100 is followed
                    // by 0x137.
                    readAddress += chunkSize;
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        ///     Sets the LEDs of either device on the airlink dongle.
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <param name="cancellationToken"></param>
        /// <para>
        ///     To disable the LEDs, send USB packet 55 04 01 F1 0D 0A.
        ///     To invert the LEDs, send USB packet 55 04 01 F3 0D 0A.
        /// </para>
        public async Task SetLedsAsync([CanBeNull] LedPattern? left, [CanBeNull] LedPattern? right,
            CancellationToken cancellationToken)
        {
            // Send commands for any "on" settings
            if (left.HasValue)
            {
                // A null side sends no command, so that side's LEDs keep their current state.
                await              
                    SendAirLinkCommandAsync(
                        AirLinkLedHelpers.EncodeLedCommand(left.Value, AirLinkLedHelpers.LedSide.Left), cancellationToken)
                        .ConfigureAwait(false);
                // The reply is read and dropped so it cannot be taken as the answer to a later
                // command.
                AirLinkReadBuffer(); // flush
            }

            if (right.HasValue)
            {
                await
                    SendAirLinkCommandAsync(
                        AirLinkLedHelpers.EncodeLedCommand(right.Value, AirLinkLedHelpers.LedSide.Right),
                        cancellationToken).ConfigureAwait(false);
                AirLinkReadBuffer(); // flush
            }
        }

        /// <summary>
        ///     Attempts to read a specific ACK or NACK response.
        /// </summary>
        /// <param name="opcode"></param>
        /// <param name="buffer"></param>
        /// <returns>True for Ack, False for Nack, Null if there was no response, or if the response was unrecognized.</returns>
        internal bool? AirLinkReadWaitForSpecificAckOrNack(AirLinkOpcodes opcode, out byte[] buffer)
        {
            // Replies that are a single byte or start with another opcode are skipped, and reading
            // goes on. The out buffer holds the last read, which is empty on timeout.
            Logger.Debug("AirLinkReadWaitForSpecificAckOrNack({0})", opcode);

            // Continue to read until the opcode is found
            while (true)
            {
                // Read
                buffer = AirLinkReadBufferInternal(true);

                // Abort if empty
                if (buffer.Length == 0)
                {
                    // Timeout (empty buffer)
                    return null;
                }

                // Continue until first two bytes are found
                if (buffer.Length > 1 &&
                    buffer[0] == (byte)opcode)
                {
                    // The second byte carries the status. Only 0x00 and 0x01 are recognized.
                    var code = buffer[1];

                    // Break the waiting loop when the desired pair was found
                    switch (code)
                    {
                        case Nack: // NACK
                            return false;

                        case Ack: // ACK
                            return true;
                    }

                    // Log this case
                    Debug.Assert(false,
                        string.Format("Unknown response encountered while waiting for ack/nack {0}", opcode));

                    // Event in release, return error as null
                    return null;
                }
            }
        }

        /// <summary>
        /// Needs an ACK. The version comes from bytes 3 and 4 as major.minor, and the name from
        /// DecodeFirmwareName. The 3 s timeout applies only inside the using block.
        /// </summary>
        private async Task<PicVersionInfo> GetPicFirmwareInfoInnerAsync(CancellationToken cancellationToken)
        {
            await
                 SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.GetPicFirmwareVersion)
                    .ConfigureAwait(false);

            using (var timeout = new TemporaryReadTimeout(_device, FirmwareVersionReadTimeout))
            {
                byte[] readBuffer;
                var ack = AirLinkReadWaitForSpecificAckOrNack(AirLinkOpcodes.GetPicFirmwareVersion, out readBuffer);
                if (!ack.HasValue)
                {
                    // Failure to read a response
                    throw new AirLinkException("Ack expected, no data");
                }

                if (!ack.Value)
                {
                    // Bad response (nack)
                    throw new AirLinkException("Ack expected");
                }

                // bytes(4, 5, 6, 7), not sure what these are as they seem constant
                // byte[11] -> checksum most likely
                string firmwareName = DecodeFirmwareName(readBuffer);
                return new PicVersionInfo(
                    new Version(readBuffer[3], readBuffer[4]),
                    firmwareName);
            }
        }

        /// <summary>
        /// The AirLink 1 path does a single read at the current timeout and does not wait for a
        /// matching opcode. It needs at least 5 bytes, the NrfGetVersionAirLink1Part1 opcode first, and a
        /// length byte of at least 2.
        /// </summary>
        private async Task<Version> GetNrfVersionInnerAsync(bool airLink1, CancellationToken cancellationToken)
        {
            if (airLink1)
            {
                Logger.Debug("GetNrfVersion() === AirLink 1 ===");

                // Legacy mechanism
                await SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.NrfGetVersion)
                    .ConfigureAwait(false);

                byte[] readBuffer = AirLinkReadBufferInternal(true);

                if (readBuffer.Length < 5)
                {
                    // Bad results for legacy
                    return null;
                }
                if (readBuffer[0] != (byte)AirLinkOpcodes.NrfGetVersionAirLink1Part1)
                {
                    // Not expected
                    return null;
                }
                if (readBuffer[1] < 2)
                {
                    //  Not expected (a+ b nibbles)
                    return null;
                }

                // Use old method
                return new Version(readBuffer[2], readBuffer[3]);
            }

            Logger.Debug("GetNrfVersion() === AirLink 2+ ===");

            // AL 2 Mechanism
            await SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.NrfGetVersion)
                .ConfigureAwait(false);

            // Temporary read timeout
            using (var rt = new TemporaryReadTimeout(_device, FirmwareVersionReadTimeout))
            {
                byte[] readBuffer;
                var ack = AirLinkReadWaitForSpecificAckOrNack(AirLinkOpcodes.NrfGetVersion, out readBuffer);
                // Null covers both a timeout and a status other than ACK or NACK.
                if (ack == null)
                {
                    // Not AirLink2 (NACK)
                    Logger.Debug("GetNrfVersion: NrfVersion timeout or unrecognized status");
                    return null;
                }
                Logger.Debug(ack.Value
                    ? "GetNrfVersion: NrfVersion got ACK"
                    : "GetNrfVersion: NrfVersion got NACK (indicating AirLink1)");
                // A NACK returns null too. The log message treats it as a sign of AirLink 1.
                if (ack == false)
                {
                    return null;
                }

                // ACK
                int actualLength = readBuffer[2];
                // The length byte must be at least 2 and fit after the 3 header bytes. A 64-byte
                // read allows up to 61. Together these guarantee that indexes 3 and 4 exist, since
                // Length is at least 5.
                if ((actualLength > (readBuffer.Length - 3)) || (actualLength < 2))
                {
                    throw new AirLinkException("Bad version data");
                }

                // Use AL 2 method
                // bytes(3, 4) give the version (nibbles)
                return new Version(readBuffer[3], readBuffer[4]);
            }
        }

        /// <summary>
        /// Uses the device's current read timeout, with no temporary override.
        /// </summary>
        private async Task<int> GetHardwareVersionInnerAsync(CancellationToken cancellationToken)
        {
            await
                SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.GetHardwareVersion)
                    .ConfigureAwait(false);

            var readBuffer = AirLinkReadBufferInternal(false);
            ExpectResponse(AirLinkOpcodes.GetHardwareVersion, readBuffer, 3, "GetHardwareVersion");

            if (readBuffer[1] != 0x01)
            {
                throw new AirLinkException("Ack expected (got: {0})",
                    LoggingHelpers.DebugBufferToString(readBuffer.Take(3)));
            }

            // Get hardware version data at embedded index of [3]
            int actualLength = readBuffer[2];
            // actualLength >= 1 and <= Length - 3 together imply Length >= 4, so index 3 exists.
            if ((actualLength > readBuffer.Length - 3) || (actualLength < 1))
            {
                // Some sort of data loss.
                throw new AirLinkException("Bad version data");
            }

            return readBuffer[3];
        }

        /// <summary>
        /// Two round trips: one to find the serial-number address, then an 11-byte flash read from
        /// it.
        /// </summary>
        private async Task<string> GetPicSerialNumberInnerAsync(CancellationToken cancellationToken)
        {
            // Assumes you're already in airlink mode
            var commandData = await GetCommandConfiguration(cancellationToken).ConfigureAwait(false);

            // Write read message
            // 11 bytes [header: 3 bytes] [opcode] [address]{2 bytes] [length] [serial number database length 10 bytes] [optional 55 aa 55]
            var data = await ReadFlashSmallDirectAsync(commandData.Address, 11, cancellationToken).ConfigureAwait(false);

            // Get serial number data at embedded index of [4..4+serialnumbercount-1]
            // Serial number length at index [3]
            const int serialNumberLength = 10;
            // ReadFlashSmallDirectAsync guarantees at least 11 + 3 = 14 bytes, so Skip(4).Take(10)
            // always yields exactly 10 bytes (indexes 4 to 13).
            const int forwardOffset = 4;

            // Remove first four header bytes and trim to total serial number length
            byte[] serialNumberData = data.Skip(forwardOffset).Take(serialNumberLength).ToArray();

            string result = Encoding.ASCII.GetString(serialNumberData);
            // Encoding.ASCII turns bytes above 0x7F into '?', so such bytes also fail this check.
            if (!result.All(char.IsDigit))
            {
                throw new AirLinkException("The serial number contains illegal characters ({0})",
                    serialNumberData.ToHexString());
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// The order matters: an optional soft reset, a flush of leftover data, a longer timeout,
        /// the reboot command, then the wait for its ACK or NACK. A NACK does not throw. Only
        /// silence or an unknown status does.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private async Task InternalSafeRebootAsync(AirLinkOpcodes rebootMethod, bool withShortTimeout,
            CancellationToken cancellationToken, [CallerMemberName]string caller = null)
        {
            Logger.Debug("{0}(withShortTimeout: {1}) (method: {2})",
                caller, withShortTimeout, rebootMethod);

            // Without withShortTimeout, null is passed, so the flush runs under the device's
            // existing timeout.
            using (new TemporaryReadTimeout(_device, withShortTimeout ? RebootFlushTimeout : (TimeSpan?)null))
            {
                if (rebootMethod == AirLinkOpcodes.SoftReset)
                {
                    // Gets out NAND protective actions
                    Logger.Debug("Soft-reset prior to flushing buffer.");
                    await SendAirLinkCommandAsync("pre-flush", cancellationToken, rebootMethod)
                        .ConfigureAwait(false);
                }

                // Flush
                AirLinkFlushBuffer();

                // Reset the timeout to what we determined is actually necessary for reboot
                _device.SetReadTimeout(RebootTimeout);

                // Reboot PIC
                await SendAirLinkCommandAsync("post-flush", cancellationToken, rebootMethod)
                    .ConfigureAwait(false);

                // Verify the reboot operation was successful (normally, this response is *rarely* LOST)
                byte[] readBuffer;
                // Replies to other opcodes are skipped while waiting, including leftovers that
                // arrive after the flush.
                var success = AirLinkReadWaitForSpecificAckOrNack(rebootMethod, out readBuffer);

                // Nack or Ack will both not throw
                // but the return status will indicate
                // to caller.
                if (success == null)
                {
                    // Thrown both for no reply and for an unrecognized status byte.
                    throw new AirLinkTimeoutException("{0}: {1} unrecognized status", caller, rebootMethod);
                }

                // WasRebooted is set below after either an ACK or a NACK.
                Logger.Debug("{0}: {1} reboot got {2}", caller, rebootMethod, success.Value ? "ACK" : "NACK");
            }

            // Mark device as being rebooted so that this rebooting sequence is not persued twice (BaseStation/Dongle)
            _device.WasRebooted = true;
        }

        /// <summary>
        ///     Requests a read on a device memory address for a specified length.
        /// </summary>
        private async Task<byte[]> ReadFlashSmallDirectAsync(ushort address, byte payloadLength,
            CancellationToken cancellationToken)
        {
            // Returns the whole reply including its 3 header bytes, unlike ReadFlashPageAsync.
            // ExpectResponse requires payloadLength + 3 bytes and an ACK at index 1.
            Logger.Debug("ReadFlashSmallDirect()");

            var buffer = StructPack.Pack("BBHB",
                AirLinkOpcodes.CommandFlashRead,
                (byte)0x05,
                // Endianness!
                address,
                payloadLength);

            await
                SendAirLinkCommandAsync(buffer.ToArray(), cancellationToken).ConfigureAwait(false);

            // Read expected response back            
            byte[] readBuffer = AirLinkReadBuffer();
            ExpectResponse(
                AirLinkOpcodes.CommandFlashRead,
                readBuffer,
                payloadLength + ReadFlashResponseHeaderLength,
                "ReadFlash");

            return readBuffer;
        }

        /// <summary>
        /// The reply must be at least 9 bytes with an ACK at index 1. The flash address is taken
        /// from bytes 3 and 4.
        /// </summary>
        private async Task<CommandConfigurationData> GetCommandConfiguration(CancellationToken cancellationToken)
        {
            Logger.Debug("GetCommandConfiguration()");

            await
                SendAirLinkCommandAsync(cancellationToken, AirLinkOpcodes.CommandConfigurationGetInfo)
                    .ConfigureAwait(false);

            var readBuffer = AirLinkReadBufferInternal(false);
            ExpectResponse(AirLinkOpcodes.CommandConfigurationGetInfo, readBuffer, 0x09, "GetCommandConfiguration");

            return new CommandConfigurationData(readBuffer);
        }

        /// <summary>
        ///     Attempts to read the entire page of flash memory.
        /// </summary>
        private async Task<byte[]> ReadFlashPageAsync(ushort address, byte readLength, CancellationToken cancellationToken)
        {
            // readLength must not exceed 55. The payload starts after the 3 header bytes.
            if (readLength > ReadFlashPageMaxPayloadLength)
            {
                throw new ArgumentException(
                    string.Format("The max read size cannot exceed {0} bytes", ReadFlashPageMaxPayloadLength),
                    "readLength");
            }

            // Write read message
            // Endianness
            var reversedBytes = BitConverter.GetBytes(address).Reverse().ToArray();
            // The address goes out high byte first after reversing BitConverter's output. On a
            // little-endian host 0x1234 is sent as 12 34.
            var buffer = StructPack.Pack("BBbB",
                AirLinkOpcodes.CommandFlashRead,
                (byte)0x03,
                reversedBytes,
                readLength);

            await
                SendAirLinkCommandAsync(buffer.ToArray(), cancellationToken).ConfigureAwait(false);

            // Read expected response back            
            byte[] readBuffer = AirLinkReadBuffer();
            // With a minimum length of 1, ExpectResponse checks only the opcode, not the ACK byte.
            // A reply shorter than 3 + readLength yields fewer bytes than requested.
            ExpectResponse(AirLinkOpcodes.CommandFlashRead, readBuffer, 0x01, "Readflash");

            // Return the response buffer
            return readBuffer.Skip(ReadFlashResponseHeaderLength).Take(readLength).ToArray();
        }

        /// <summary>
        ///     Reads the AirLink buffer in the non-flushing version.
        /// </summary>
        /// <returns></returns>
        private byte[] AirLinkReadBufferInternal(bool flushOnly)
        {
            // Reads up to 64 bytes. A null read and a DeviceTimeoutException both become
            // EmptyBuffer, so callers see a single "nothing" value. flushOnly affects only the
            // legacy log.
            try
            {
                byte[] readBuffer = _device.Read(64);

                // For flush, need to know whether the buffer is actually empty, since timeout does not occur.
                if (readBuffer == null)
                {
                    return EmptyBuffer;
                }

                // Flush
                if (readBuffer.Length == 0)
                {
                    return readBuffer;
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("#HCICOM# #RECEIVE# Data received:\r\n   {0}", readBuffer.ToHexString());

                    // Legacy logging statements via custom mapper
                    if (!flushOnly)
                    {
                        LogReceivedData(readBuffer);
                    }
                }

                return readBuffer;
            }
            catch (DeviceTimeoutException)
            {
                // Fabricate empty buffer
                Logger.Debug("AirLinkReadBuffer() device timeout");
                return EmptyBuffer;
            }
        }

        /// <summary>
        /// Log output to HCI log file for legacy remapping of HCI log outputs
        /// </summary>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void LogReceivedData(byte[] data)
        {
            // Parameter is allowed to be null
            if (Logger.IsDebugEnabled && data != null && data.Length > 0)
            {
                Logger.Debug("#SPECIAL# RECEIVE LEGACY {0}", DataLogMapper.ReceiveLegacy(data));
            }
        }

        /// <summary>
        /// Wraps the opcode text in the send log, e.g. " (Name)". An unknown opcode adds nothing.
        /// </summary>
        private const string SendCommandTextPrefix = " (";
        private const string SendCommandTextSuffix = ")";

        /// <summary>
        /// Needs at least two bytes. Decoding of the opcode text starts at index 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetSendCommandText(byte[] data)
        {
            string sendCommandText = (data.Length > 1)
                ? AirLinkOpcodeMap.GetOpcodeTextSend(data[0], data, 2)
                : null;
            if (sendCommandText != null)
            {
                return SendCommandTextPrefix + sendCommandText + SendCommandTextSuffix;
            }

            return string.Empty;
        }

        /// <summary>
        /// The length byte at index 2 picks the layout, and the name starts at index 5. Any length
        /// other than 10 or 17 throws. The result depends on the platform's Encoding.Default.
        /// </summary>
        public static string DecodeFirmwareName(byte[] readBuffer)
        {
            /*
            Table of GetNrfFirmwareInfo responses:

            LA1 response:
            [0] = 0x61
            [1] = 0x58
            [2] = size/length = 0x0A
            [3] = 01
            [4] = 13
            [5] = 48
            [6] = 65
            [7] = 69
            [8] = 96
            [9] = 116
            [10] = 115
            [11] = uncertain; checksum
            [12] = uncertain; left-over from when data was sent at index [5] ("NOAHNETS"), probably something to
                   round out the computer's reads to 16, I wonder if there's something missing here?

            LA2 Response:
            [0] = 0x61
            [1] = 0x58
            [2] = size/length = 0x11
            [3] = 04
            [4] = 00
            [5] = N
            [6] = O
            [7] = A
            [8] = H
            [9] = L
            [10] = I 
            [11] = N
            [12] = K
            [13] = \0
            [14] = \0
            [15] = \0
            [16] = 0xF1 (unsure of this value)
            [17] = uncertain; checksum
            [18] = uncertain; checksum
             */

            if (readBuffer == null) throw new ArgumentNullException("readBuffer");

            // It seems that name reading is based on the length (and I guess these'll also be nul-terminated at that length),
            // so it doesn't really matter what you read and in what length, they're in predictable indexes.
            int length = readBuffer[2];

            // Encoding.Default means that UTF-8 or whatever else will kill the date/time display
            // info from the A2L.
            string decodedFirmwareName;
            if (length == /* AL1 */ 10)
            {
                int i;
                // With length 10 this scans indexes 5 through 14, stopping at the first zero byte
                // or at the end of the buffer.
                for (i = 5; i < readBuffer.Length && i < (length + 5); ++i)
                {
                    if (readBuffer[i] == 00)
                    {
                        break;
                    }
                }

                // A zero at index 9 gives a 4-byte name. No zero within range gives up to 10
                // bytes.
                var firmwareNameLength = i - 5;

                // Index [5] referenced 13 with length of 10, so it is AL1 data
                decodedFirmwareName = Encoding.Default.GetString(readBuffer, 5, firmwareNameLength);
            }
            else if (length == /* AL2 */ 17)
            {
                // I've never seen actual garbage with this one (remains of a prior-sent name),
                // […but I've assumed it might occur, as with AL1] so make sure to respect the
                // length here.
                decodedFirmwareName = Encoding.Default.GetString(readBuffer, 5, 15);
            }
            else
            {
                throw new AirLinkException("Invalid length from GetFirmwareVersion ({0}) [{1}]",
                    length, readBuffer.ToHexString());
            }
            return decodedFirmwareName;
        }

        /// <summary>
        /// Every command is a zero-filled 64-byte packet with the opcodes at the start. More than
        /// 64 opcodes would throw IndexOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task SendAirLinkCommandAsync(CancellationToken cancellationToken, params AirLinkOpcodes[] opcodes)
        {
            // Short form debug logging
            Logger.Debug("SendAirLinkCommandAsync({0})",
                string.Join(", ", opcodes.Select(o => o.ToString())));

            // Fill in the rest of the buffer to 16 byte multiple for transfer
            var buffer = new byte[64];
            for (int i = 0; i < opcodes.Length; ++i)
            {
                buffer[i] = (byte)opcodes[i];
            }
            await SendAirLinkCommandAsync(buffer, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Same packet as the overload above. optionalText appears only in the debug log.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task SendAirLinkCommandAsync(string optionalText, CancellationToken cancellationToken,
            params AirLinkOpcodes[] opcodes)
        {
            // Short form debug logging
            string opcodesString = string.Join(", ", opcodes.Select(o => o.ToString()));
            Logger.Debug("SendAirLinkCommandAsync('" + optionalText + "' - " + opcodesString + ")");

            // Fill in the rest of the buffer to 16 byte multiple for transfer
            var buffer = new byte[64];
            for (int i = 0; i < opcodes.Length; ++i)
            {
                buffer[i] = (byte)opcodes[i];
            }
            await SendAirLinkCommandAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in order: empty (AirLinkTimeoutException), too short, wrong opcode, then the
        /// ACK at index 1. The ACK check runs only when expectedMinLength &gt; 2, so the page read
        /// (1) skips it and the hardware version read (3) enforces it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ExpectResponse(AirLinkOpcodes expectedResponseOpcode, byte[] readBuffer,
            int expectedMinLength, string commandName)
        {
            if (readBuffer == null || readBuffer.Length == 0)
            {
                throw new AirLinkTimeoutException("Device read timeout without any data ({0})", commandName);
            }
            if (readBuffer.Length < expectedMinLength)
            {
                string debugData = string.Join(", ", readBuffer.Select(a => a.ToString("X2")));
                throw new AirLinkException("{0} response expected but got: [{1}]", commandName,
                    debugData);
            }
            if (readBuffer[0] != (byte)expectedResponseOpcode)
            {
                string debugData = string.Join(", ", readBuffer.Select(a => a.ToString("X2")));
                throw new AirLinkException("{0} response expected (0x{1:X}) but got: [{2}]", commandName,
                    (byte)expectedResponseOpcode, debugData);
            }
            if (expectedMinLength > 2 && readBuffer[1] != 0x01)
            {
                string debugData = string.Join(", ", readBuffer.Select(a => a.ToString("X2")));
                throw new AirLinkException("{0} ACK response expected but got: [{1}]", commandName, debugData);
            }
        }

        /// <summary>
        /// Reads bytes 3 and 4 in host byte order through BitConverter. The 9-byte minimum in
        /// GetCommandConfiguration ensures they exist.
        /// </summary>
        private class CommandConfigurationData
        {
            public CommandConfigurationData(byte[] data)
            {
                // Endianness
                Address = BitConverter.ToUInt16(data, 3);
            }

            public ushort Address { get; }
        }
    }
}
