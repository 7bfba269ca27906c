namespace Syvonor.CPD
{
    using Syvonor.Communication.Base;
    using Syvonor.Core.Device;
    using Syvonor.CPD.Exceptions;
    using Syvonor.CPD.Helpers;
    using Syvonor.HCI;
    using Syvonor.Logging;
    using Syvonor.NoahLink;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    
    public static class EccHelpers
    {
        private static ILogger Logger => LogManager.GetLogger(typeof(EccHelpers));

        /// <summary>
        /// Reads and parses the ECC from the airLink.
        /// </summary>
        /// <param name="airLink"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>
        /// A tuple containing the parsedEcc and any errors that occurred in the process of
        /// reading and parsing the ECC.
        /// </returns>
        public static async Task<(ElectronicLabelCollection parsedEcc, string eccReadErrors)> LoadAndParseEccAsync(
            IAirLink airLink, CancellationToken cancellationToken)
        {
            // The method never throws for device or parse failures; callers get either a
            // collection with an empty error string or null with a message.
            var eccReadErrors = "";
            try
            {
                // This shouldn't be necessary, but won't hurt.
                var firmwareResponse = await airLink.GetFirmwareVersionAsync(cancellationToken, false).ConfigureAwait(false);
                var firmwareVersion = firmwareResponse.Version;
                // Older firmware cannot serve the label, so the method returns early with an
                // explanation instead of reading flash.
                if (firmwareVersion < CpdInternalConsts.FirmwareVersions.VersionNeededForEccInfo)
                {
                    eccReadErrors = $@"Electronic label only supported in PIC firmware {
                        CpdInternalConsts.FirmwareVersions.VersionNeededForEccInfo
                        } or later. Current device version is {firmwareVersion}";
                    return (null, eccReadErrors);
                }

                // Version structure:
                // ushort version
                // ushort dataSize data
                var eccStructure = await airLink.ReadFlashAsync(
                    (ushort) 0xF800, 3 * sizeof(ushort), cancellationToken).ConfigureAwait(false);
                var eccFormatVersion = BitConverter.ToUInt16(eccStructure, 0);
                // 0xFFFF is the value of erased flash, so it means the label was never written
                // rather than an unknown format.
                if (eccFormatVersion == 0xFFFF)
                {
                    eccReadErrors = $"Error reading electronic label. Read uninitialized version from the device";
                    return (null, eccReadErrors);
                }
                else if (eccFormatVersion != CpdInternalConsts.RecognizedEccFormatVersion)
                {
                    eccReadErrors = $"Error reading electronic label. Unrecognized format version: {eccFormatVersion}";
                    return (null, eccReadErrors);
                }

                var dataSize = BitConverter.ToUInt16(eccStructure, 2);
                // Erased flash again; reading 0xFFFF bytes would run past the label area.
                if (dataSize == 0xFFFF)
                {
                    eccReadErrors = $"Error reading electronic label. Read uninitialized data size from the device";
                    return (null, eccReadErrors);
                }
                else if (dataSize <= 2)
                {
                    eccReadErrors = $"Error reading electronic label. The data length specified on the device was too short";
                    return (null, eccReadErrors);
                }

                // The label data starts 4 bytes past the header base, right after the version and
                // size fields, even though the header read above fetched 6 bytes.
                var rawEccData = await airLink.ReadFlashAsync(
                    (ushort) (0xF800 + 4), dataSize, cancellationToken)
                    .ConfigureAwait(false);

                var eccLabels = new List<string>();
                // Labels are stored back to back, each as a ushort length followed by that many
                // ASCII bytes; the loop walks them until dataSize bytes are consumed. Example:
                // dataSize 10 with bytes "03 00 'A' 'B' 'C' 03 00 'X' 'Y' 'Z'" gives "ABC" and
                // "XYZ".
                var pos = 0;
                // A length field that runs past the buffer makes BitConverter or GetString throw,
                // and the catch below turns that into an error message rather than a partial
                // result.
                while (pos < dataSize)
                {
                    // first value is number of bytes for model name string (always present).
                    var strLength = BitConverter.ToUInt16(rawEccData, pos);
                    pos += 2;
                    eccLabels.Add(Encoding.ASCII.GetString(rawEccData, pos, strLength));
                    pos += strLength;
                }

                eccReadErrors = "";
                return (new ElectronicLabelCollection(eccLabels, eccFormatVersion), eccReadErrors);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Failed to read the electronic label from the device");
                eccReadErrors = exception.Message;
                return (null, eccReadErrors);
            }
        }
    }
    
    /// <summary>
    /// A collection of electronic labels stored on a Nibelung (CPD) device (or Thundera Solo).
    /// </summary>
    public class ElectronicLabelCollection : IElectronicLabelCollection
    {
        private readonly List<string> _labels;
        /// <summary>
        /// Fields are positional: index 0 is the model, 1 the FCC id, 2 the IC id; a missing entry
        /// reads as null.
        /// </summary>
        public string Model => GetElectronicLabelField( 0 );
        public string Fcc => GetElectronicLabelField( 1 );
        public string Ic => GetElectronicLabelField( 2 );

        /// <summary>
        /// A value indicating the format version read from the device.
        /// </summary>
        public ushort EccFormatVersion { get; }

        public ElectronicLabelCollection(IEnumerable<string> labels, ushort eccFormatVersion)
        {
            if (labels == null)
                throw new ArgumentNullException(nameof(labels));

            // Copied to a list so later changes to the caller's sequence do not alter the stored
            // labels.
            _labels = labels.ToList();
            EccFormatVersion = eccFormatVersion;
        }

        public int Count => _labels.Count;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _labels.GetEnumerator();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _labels.GetEnumerator();
        }

        private string GetElectronicLabelField(int index)
        {
            if (_labels.Count <= index)
                return null;
            return _labels[index];
        }
    }

    /// <summary>
    /// Contains a set of methods to map exceptions thrown by Syvonor.* base libraries and
    /// transform them into warning, error, and appropriate exception throw behavior when passed
    /// arround the CPD logic layers.
    /// </summary>
    public static class ExceptionMapper
    {
        private static ILogger Logger => LogManager.GetLogger(typeof(ExceptionMapper));

        /// <summary>
        /// Only HCI disconnects are translated; any other exception returns normally, and the
        /// caller stays responsible for rethrowing it.
        /// </summary>
        public static void RemapNibelungExceptions(Exception ex)
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace(ex, @"RemapNibelungExceptions called with {0} - {1}", ex.Message, ex);
            
            switch (ex)
            {
                // Wrapping keeps the original as the inner exception, so the low-level cause
                // remains available.
                case Syvonor.HCI.Exceptions.HciDisconnectedException _:
                    throw new NotConnectedException("Not connected to device", ex);
            }
        }
    }
}
namespace Syvonor.CPD
{
    using Syvonor.CPD.Helpers;
    using System;
    using System.IO;

    /// <summary>
    /// Interprets the content of firmware files (*.img or *.upd), and determines the version number embedded
    /// in the file.
    /// </summary>
    public static class FirmwareHelpers
    {
        /// <summary>
        /// Returns null when the content cannot be parsed as an update image, but throws on null
        /// input.
        /// </summary>
        public static Version VerifyGetUpdateVersion(byte[] updContent)
        {
            if (updContent == null)
                throw new ArgumentNullException(nameof(updContent));

            try
            {
                var imageInfo = ImgFileLoader.ImgUpdateData(updContent);
                return imageInfo.Version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Version VerifyGetUpdateVersionFromImg(byte[] imgContent)
        {
            if (imgContent == null)
                throw new ArgumentNullException(nameof(imgContent));

            try
            {
                var imageInfo = ImgFileLoader.ImgUpdateData(imgContent);
                return imageInfo.Version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// File read errors are not caught here and reach the caller; only parsing failures turn
        /// into null.
        /// </summary>
        public static Version VerifyGetUpdateVersion(string updFilename)
        {
            if (updFilename == null)
                throw new ArgumentNullException(nameof(updFilename));

            return VerifyGetUpdateVersion(File.ReadAllBytes(updFilename));
        }
    }
}
namespace Syvonor.CPD
{
    using Syvonor.Communication.Base.HCI;
    using Syvonor.HCI;
    using System;
    using System.Collections.Generic;

    public static class HciCommandTypeExtensions
    {
        /// <summary>
        /// One command type can map to more than one opcode, so callers should treat the result as
        /// a set to match against.
        /// </summary>
        public static IEnumerable<CommandOpcode> ToCommandOpcode(this HciCommandType hciCommandType)
        {
            switch (hciCommandType)
            {
                case HciCommandType.LeExtendedCreateConnection:
                    yield return CommandOpcode.LeExtendedCreateConnection;
                    break;

                case HciCommandType.LeConnectionUpdate:
                    yield return CommandOpcode.LeConnectionUpdate;
                    break;

                // Scan enable maps to both the extended opcode and the general one, so either form
                // is matched.
                case HciCommandType.LeSetExtendedScanEnable:
                    yield return CommandOpcode.LeSetExtendedScanEnable;
                    yield return CommandOpcode.GnrSetScanEnable;
                    break;

                case HciCommandType.Disconnect:
                    yield return CommandOpcode.Disconnect;
                    break;

                case HciCommandType.ReadRemoteVersionInfo:
                    yield return CommandOpcode.ReadRemoteVersionInfo;
                    break;

                // Controller-only commands have no single opcode and are rejected as an invalid
                // use, unlike unknown values.
                case HciCommandType.ControllerOnlyCommands:
                    throw new InvalidOperationException($"Cannot map {hciCommandType}");

                default:
                    throw new ArgumentException($"Unsupported HCI command: {hciCommandType}");
            }
        }
    }
}
namespace Syvonor.CPD
{
    using Syvonor.Core.Device;
    using Syvonor.HCI;
    using Syvonor.NoahLink;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Opens the device only for the duration of one call when it was not already open, leaving an
    /// already-open device as it was.
    /// </summary>
    internal class LedControlConditional : ILedControl
    {
        private readonly Func<IDevice> _getUsbDevice;

        public LedControlConditional(Func<IDevice> getUsbDevice)
        {
            _getUsbDevice = getUsbDevice;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            await SetLedsAsync((LedPattern?) left, (LedPattern?) right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            var device = _getUsbDevice.Invoke();
            // Captured before Initialize so the finally block closes only a device that this call
            // opened.
            var wasInitialized = device.IsInitialized;
            device.Initialize();

            try
            {
                // A new link stack is built on each call rather than kept, so no connection state
                // outlives the call.
                var ledControl = new LedControlDirect(
                    new AirLink(new AirLinkProtocol(device)));

                await ledControl.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (!wasInitialized)
                {
                    device.Close();
                }
            }
        }

        public async Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken)
        {
            await SetLedsAsync(both, both, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsOffAsync(CancellationToken cancellationToken)
        {
            // This class turns the lights off with LedPattern.NoLight, like the other implementations.
            await SetLedsAsync(LedPattern.NoLight, LedPattern.NoLight, cancellationToken).ConfigureAwait(false);
        }
    }

    internal class LedControlDirect : ILedControl
    {
        private readonly IAirLink _airLink;

        public LedControlDirect(IAirLink airLink)
        {
            _airLink = airLink;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            await _airLink.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            await _airLink.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken)
        {
            await SetLedsAsync(both, both, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsOffAsync(CancellationToken cancellationToken)
        {
            await SetLedsAsync(LedPattern.NoLight, LedPattern.NoLight, cancellationToken).ConfigureAwait(false);
        }
    }

    internal class LedControlHci : ILedControl
    {
        private readonly IHciLayer _hciLayer;

        public LedControlHci(IHciLayer hciLayer)
        {
            _hciLayer = hciLayer;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            await _hciLayer.SetLedPatternAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            await _hciLayer.SetLedPatternAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken)
        {
            await SetLedsAsync(both, both, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsOffAsync(CancellationToken cancellationToken)
        {
            await SetLedsAsync(LedPattern.NoLight, LedPattern.NoLight, cancellationToken).ConfigureAwait(false);
        }
    }
}
