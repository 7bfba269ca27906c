/*
 * Turns an advertising data buffer, a run of length-type-value structures, into typed data objects
 * grouped by name. DecodeDataTypes calls DecodeType over and over with one shared index passed by
 * ref, and each call moves that index past one structure; the loop stops when DecodeType returns
 * null. A static map from field type to class decides which class StructPack.Unpack builds for
 * each field. Types missing from the map become unsupported or unknown entries, and every result
 * also carries a raw entry holding the whole buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Syvonor.Core;
using Syvonor.Logging;
using Syvonor.Domain;
using Syvonor.Domain.DataTypes;

namespace Syvonor.Communication.Base.HCI.Advertising
{
    public class DataTypeDecoder
    {
        /// <summary>
        /// A property, so the logger is fetched from LogManager on every use rather than stored
        /// once.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<DataTypeDecoder>();

        /// <summary>
        /// Shared by all instances and only read. A field type that has no key here falls through
        /// to the Enum.IsDefined check at the end of DecodeType.
        /// </summary>
        private static readonly Dictionary<DataFieldType, Type> DataTypeDecoders = new Dictionary<DataFieldType, Type>
        {
            [DataFieldType.Flags] = typeof(FlagsDataType),
            [DataFieldType.ManufacturerSpecificData] = typeof(ManufacturerSpecificDataType),

            [DataFieldType.ShortenedLocalName] = typeof(ShortenedLocalNameDataType),
            [DataFieldType.CompleteLocalName] = typeof(CompleteLocalNameDataType),

            [DataFieldType.CompleteListOf128BitServiceClassUIDs] = typeof(CompleteUuid128DataType),
            [DataFieldType.IncompleteListOf128BitServiceClassUIDs] = typeof(IncompleteUuid128DataType),
            [DataFieldType.CompleteListOf32BitServiceClassUIDs] = typeof(CompleteUuid32DataType),
            [DataFieldType.IncompleteListOf32BitServiceClassUIDs] = typeof(IncompleteUuid32DataType),
            [DataFieldType.CompleteListOf16BitServiceClassUIDs] = typeof(CompleteUuid16DataType),
            [DataFieldType.IncompleteListOf16BitServiceClassUIDs] = typeof(IncompleteUuid16DataType),

            [DataFieldType.TxPowerLevel] = typeof(TxPowerLevelDataType),

            [DataFieldType.SlaveConnectionIntervalRange] = typeof(SlaveConnectionIntervalRangeDataType),
            [DataFieldType.Appearance] = typeof(AppearanceDataType),

            [DataFieldType.AdvertisingInterval] = typeof(AdvertisingIntervalDataType),

            [DataFieldType.LeRole] = typeof(LeRoleDataType),
            [DataFieldType.LeBluetoothDeviceAddress] = typeof(LeDeviceAddressDataType),
            [DataFieldType.PublicTargetAddress] = typeof(PublicTargetAddressDataType),
            [DataFieldType.RandomTargetAddress] = typeof(RandomTargetAddressDataType),
            [DataFieldType.ServiceDataWith16BitUUID] = typeof(ServiceData16DataType),
            [DataFieldType.ServiceDataWith32BitUUID] = typeof(ServiceData32DataType),
            [DataFieldType.ServiceDataWith128BitUUID] = typeof(ServiceData128DataType),
            [DataFieldType.ListOf16BitServiceSolicitationUUIDs] = typeof(ServiceSolicitation16DataType),
            [DataFieldType.ListOf32BitServiceSolicitationUUIDs] = typeof(ServiceSolicitation32DataType),
            [DataFieldType.ListOf128BitServiceSolicitationUUIDs] = typeof(ServiceSolicitation128DataType),

            [DataFieldType.ClassOfDevice] = typeof(DeviceClassDataType),
            [DataFieldType.SimplePairingHashC192] = typeof(SimplePairingHashC192DataType),
            [DataFieldType.SimplePairingRandomizerR192] = typeof(SimplePairingRandomizerR192DataType),
            [DataFieldType.SecurityManagerTK] = typeof(SecurityManagerTkDataType),
            [DataFieldType.SecurityManagerOOB] = typeof(SecurityManagerOobFlagsDataType),
            [DataFieldType.SimplePairingHashC256] = typeof(SimplePairingHashC256DataType),
            [DataFieldType.SimplePairingRandomizerR256] = typeof(SimplePairingRandomizerR256DataType),
            [DataFieldType.LESecureConnectionsConfirmationValue] = typeof(LeSecureConnectionsConfirmationValueDataType),
            [DataFieldType.LESecureConnectionsRandomValue] = typeof(LeSecureConnectionsRandomValueDataType),

            [DataFieldType.URI] = typeof(UriDataType),
            [DataFieldType.IndoorPositioning] = typeof(IndoorPositioningDataType),
            [DataFieldType.TransportDiscoveryData] = typeof(TransportDiscoveryDataDataType),
            [DataFieldType.LESupportedFeatures] = typeof(LeSupportedFeaturesDataType),
            [DataFieldType.ChannelMapUpdateIndication] = typeof(ChannelMapUpdateIndicationDataType),
            [DataFieldType.PbAdv] = typeof(PbAdvDataType),
            [DataFieldType.MeshMessage] = typeof(MeshMessageDataType),
            [DataFieldType.MeshBeacon] = typeof(MeshBeaconDataType),
            [DataFieldType.BIGInfo] = typeof(BIGInfoDataType),
            [DataFieldType.BroadcastCode] = typeof(BroadcastCodeDataType),
            [DataFieldType.BroadcastName] = typeof(BroadcastNameDataType),
            [DataFieldType.EncryptedAdvertisingData] = typeof(EncryptedAdvertisingDataDataType),
            [DataFieldType.PeriodicAdvertisingResponseTimingInformation] =
                typeof(PeriodicAdvertisingResponseTimingInfoDataType),
            [DataFieldType.ThreeDInformationData] = typeof(ThreeDInformationDataType),
            [DataFieldType.ResolvableSetIdentifier] = typeof(ResolvableSetIdentifierDataType),

            [DataFieldType.RawAdvertisingData] = typeof(RawAdvertisingDataDataType)
        };

        public DecodedDataTypes DecodeDataTypes(byte[] data)
        {
            // An empty array is allowed: DecodeType returns null at once, so the result holds only
            // the raw entry.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // The guard keeps the hex conversion of the whole buffer from running when debug
            // logging is off.
            if (Logger.IsDebugEnabled)
                Logger.Debug("DecodeDataTypes: {0}", data.ToHexString());

            var types = new List<BaseDataType>();
            var index = 0;
            BaseDataType type;

            // A NonPresentDataType has already moved the index past its two header bytes, so
            // skipping it still makes progress and the loop cannot spin.
            while ((type = DecodeType(data, ref index)) != null)
            {
                if (type is NonPresentDataType)
                    continue;

                types.Add(type);
            }

            // Added after all decoded fields, so the undecoded buffer is always there next to
            // whatever parsed.
            types.Add(new RawAdvertisingDataDataType(data));

            // Grouping by Name keeps repeated types, for example two manufacturer data fields,
            // together in the order they were met.
            return new DecodedDataTypes(types.GroupBy(t => t.Name)
                .ToDictionary(g => g.Key, v => v.ToArray()));
        }

        private static BaseDataType DecodeType(byte[] data, ref int index)
        {
            // Must have two bytes
            if (index + 2 >= data.Length)
            {
                // At least three bytes must remain from index. With a 5-byte buffer and index 3, 3
                // + 2 >= 5, so decoding stops even though two bytes remain.
                return null;
            }

            // The length byte counts the type byte plus the value bytes.
            var l = data[index++];
            // We have read last entry. Return null
            if (l == 0)
            {
                // A zero length is treated as the end of the data, and any bytes after it are
                // ignored.
                return null;
            }

            // Any byte value is cast, even one the enum does not define; the last return sorts
            // those out.
            var type = (DataFieldType) data[index++];

            // data length is type plus data (- 1, since we have read type already)
            l--;
            // The code below allows for this returning fewer than l bytes when the buffer ends
            // early.
            var valueData = data.SubArray(index, l);
            var valueDataLength = (byte) valueData.Length;

            if (valueDataLength == 0)
            {
                // A length byte of 1 means a type with no value; the index already points at the
                // next structure.
                return new NonPresentDataType(type, valueData,
                    $"Data for type '{type}' not present. Header indicates {l} bytes of data.");
            }

            // Value data is shorter than expected
            if (valueDataLength < l)
            {
                // index - 2 steps back to the length byte, so the log shows the header together
                // with the partial value.
                var dataWithHeader = data.SubArray(index - 2, valueDataLength + 2);
                Logger.Warn(
                    $"Size of data for type '{type}' too small. Header indicate {l} bytes of data but only got {valueDataLength} bytes. Forcing length to {valueDataLength}: {dataWithHeader.ToHexString()}");
                // Lowered so the format string matches the bytes really present: the header says
                // 10 (9 value bytes) but only 4 remain, so the format becomes "4b".
                l = valueDataLength;
            }

            // Moves by the actual count; on a cut-off field this reaches the end of the buffer,
            // and the next call returns null.
            index += valueDataLength;

            if (DataTypeDecoders.TryGetValue(type, out var dataDecoder))
            {
                // Built from the value length, so l = 3 gives "3b".
                var format = $"{l}b";
                try
                {
                    return StructPack.Unpack(dataDecoder, format, valueData) as BaseDataType;
                }
                catch (ArgumentException e)
                {
                    Logger.Error("Unpacker threw unexpected argument exception for AD-type: {0} ({1}): {2} (format: {3})\r\n{4}", type, dataDecoder, e.Message, format, e);
                    // Rethrows the original exception with its first stack trace after logging, so
                    // the whole decode fails.
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
                catch (InvalidCastException e)
                {
                    Logger.Error("Unpacker threw unexpected cast exception for AD-type: {0} ({1}): {2} (format: {3})\r\n{4}", type, dataDecoder, e.Message, format, e);
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
                catch (MissingMethodException e)
                {
                    Logger.Error("Unpacker threw unexpected method exception for AD-type: {0} ({1}): {2} (format: {3})\r\n{4}", type, dataDecoder, e.Message, format, e);
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
                catch (DecodeDataTypeException e)
                {
                    // An ordinary malformed field is kept as a BadFormattedDataType without
                    // logging, and decoding goes on with the next structure.
                    return new BadFormattedDataType(type, valueData, e.Message);
                }
                catch (TargetInvocationException e) when (e.InnerException is DecodeDataTypeException inner)
                {
                    // The filter catches only a DecodeDataTypeException wrapped by reflection; the
                    // index has already moved, so the logged bytes start after this field.
                    Logger.Warn(inner, "Badly formatted {0} ({1}) AD Data Type received ({2})", type, (int)type, data.Skip(index).DebugBufferToString());
                    return new BadFormattedDataType(type, valueData, inner.Message);
                }
                catch (Exception e)
                {
                    // Any other failure is logged with the remaining bytes and rethrown, which
                    // stops the whole decode.
                    Logger.Error(e, "Error decoding AD Data Type ({0})", data.Skip(index).DebugBufferToString());
                    ExceptionDispatchInfo.Capture(e).Throw();
                    throw;
                }
            }

            // A type the enum knows but the map lacks becomes UnsupportedDataType; an undefined
            // byte becomes UnknownDataType holding the raw byte.
            return Enum.IsDefined(typeof(DataFieldType), type)
                ? (BaseDataType) new UnsupportedDataType(type, valueData)
                : new UnknownDataType((byte) type, valueData);
        }
    }
}
