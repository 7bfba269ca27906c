/*
 * Reads the electronic label block from device flash over an IAirLink and turns it into an
 * ElectronicLabelCollection, reporting every failure as an error string instead of throwing. The
 * method first checks the firmware version. It then reads a header at 0xF800 holding the format
 * version and the data size, reads that many bytes after it, and splits them into length-prefixed
 * ASCII strings. Any exception along the way, cancellation included, is logged and returned as the
 * error text with a null collection.
 */
namespace Syvonor.CPD
{
    using Syvonor.Logging;
    using Syvonor.NoahLink;
    using System;
    using System.Collections.Generic;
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
            var eccReadErrors = "";
            try
            {
                // This shouldn't be necessary, but won't hurt.
                var firmwareResponse = await airLink.GetFirmwareVersionAsync(cancellationToken, false).ConfigureAwait(false);
                var firmwareVersion = firmwareResponse.Version;
                // Firmware below the required version is refused before any flash read is made.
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
                // The header is read as three ushorts, but only the first two are used: format
                // version at offset 0 and data size at offset 2. The label data itself starts at
                // offset 4.
                var eccFormatVersion = BitConverter.ToUInt16(eccStructure, 0);
                // 0xFFFF in either header field is reported as an uninitialized value rather than
                // parsed.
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
                if (dataSize == 0xFFFF)
                {
                    eccReadErrors = $"Error reading electronic label. Read uninitialized data size from the device";
                    return (null, eccReadErrors);
                }
                else if (dataSize <= 2)
                {
                    // A size of 2 or less cannot hold one 2-byte length prefix plus any text, so
                    // it is rejected before the second read.
                    eccReadErrors = $"Error reading electronic label. The data length specified on the device was too short";
                    return (null, eccReadErrors);
                }

                var rawEccData = await airLink.ReadFlashAsync(
                    (ushort) (0xF800 + 4), dataSize, cancellationToken)
                    .ConfigureAwait(false);

                var eccLabels = new List<string>();
                var pos = 0;
                // Each entry is a 2-byte length followed by that many ASCII bytes. On a
                // little-endian host, data bytes 03 00 41 42 43 yield "ABC" and move pos from 0 to
                // 5. A length that runs past the buffer makes the read throw and lands in the
                // catch block.
                while (pos < dataSize)
                {
                    // first value is number of bytes for model name string (always present).
                    var strLength = BitConverter.ToUInt16(rawEccData, pos);
                    pos += 2;
                    eccLabels.Add(Encoding.ASCII.GetString(rawEccData, pos, strLength));
                    pos += strLength;
                }

                eccReadErrors = "";
                // Label order matters: ElectronicLabelCollection maps index 0, 1 and 2 to Model,
                // Fcc and Ic, and missing entries read as null.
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
}
