/*
 * Represents one row of the GATT server's attribute table: an attribute type UUID, permissions, a
 * raw value and size limits. Factory methods encode service, include, characteristic declaration,
 * value and descriptor rows into the byte layouts that ToString later decodes. Reads and writes go
 * through GetValue and SetValue. When AttributeAccess is set, they route to it according to the
 * linked GattEntityBase, with special handling for the Service Changed CCCD and the Client
 * Supported Features characteristic; otherwise they just return or store the cached value.
 * FromString parses a semicolon-separated text line into an entry and its handle.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Syvonor.ATT;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Domain;
using static Syvonor.GATT.Domain.GattConsts.Uuids;

namespace Syvonor.GATT.Server
{
    public class GattEntry
    {
        [SuppressMessage("ReSharper", "PossiblyImpureMethodCallOnReadonlyVariable")]
        [SuppressMessage("ReSharper", "ClassExplicitlyImplementsEqualsOperator")]
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
            private byte[] _value;

        public ushort Handle { get; set; }
        public IGattEntityBase GattEntityBase { get; set; }

        public int MaxValueSize { get; }

        public bool FixedSize { get; }

        public Uuid Type { get; }

        public ushort EndHandle { get; }

        public AttributePermissions Permissions { get; }
        public CharProperties Properties { get; }

        /// <summary>
        /// Required security key length
        /// </summary>
        public int RequiredKeySize { get; }

        public bool EncryptionRequired => Permissions.EncryptMask();
        public bool AuthenticationRequired => Permissions.AuthenMask();

        public IAttributeAccess AttributeAccess { get; set; }

        public bool IsPrimaryServiceType()
        {
            return Type == GattConsts.Uuids.PrimaryServiceUuid;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            try
            {
                if (Type == GattConsts.Uuids.PrimaryServiceUuid)
                {
                    var name = GattConsts.GetNameFromUuid(Uuid.Create(_value));
                    return $"{Type:X4} Primary Service : '{name}', End handle: {EndHandle}, Properties: {Properties}";
                }
                if (Type == GattConsts.Uuids.SecondaryServiceUuid)
                {
                    var name = GattConsts.GetNameFromUuid(Uuid.Create(_value));
                    return $"{Type:X4} Secondary Service : '{name}', End handle: {EndHandle}, Properties: {Properties}";
                }
                if (Type == GattConsts.Uuids.IncludeServiceUuid)
                {
                    // Included-service layout as built by IncludedService: bytes 0–1 hold the
                    // included handle and bytes 2–3 the end group handle. A UUID starts at byte 4
                    // only when one was appended. BitConverter reads in the platform's byte order.
                    var includedStartHandle = BitConverter.ToUInt16(_value, 0);
                    var endGroupHandle = BitConverter.ToUInt16(_value, 2);
                    Uuid includedUuid = null;
                    if (_value.Length > 4)
                        includedUuid = Uuid.Create(_value, 4);
                    var includedUuidString = includedUuid == null ? "<no UUID>" : includedUuid.ToString();
                    return $"{Type:X4} Included Service : '{includedUuidString}', Included Service Handle: {includedStartHandle}, End handle: {endGroupHandle}, Properties: {Properties}";
                }
                if (Type == GattConsts.Uuids.CharacteristicUuid)
                {
                     // Declaration layout from CharacteristicDefinition: byte 0 holds the property
                     // flags, bytes 1–2 the value handle, then the UUID.
                     var properties = (CharProperties)_value[0];
                    var valueHandle = BitConverter.ToUInt16(_value, 1);
                    var uuidName = GattConsts.GetNameFromUuid(Uuid.Create(_value, 3));
                    return $"{Type:X4} Characteristic : '{uuidName}', Value Handle: {valueHandle}, Properties: {properties}, Req. Key size: {RequiredKeySize}";
                }
                if (Type == GattConsts.Uuids.DeviceNameUuid)
                {
                    var deviceName = Encoding.Default.GetString(_value);
                    return $"  {Type} GAP Device Name: '{deviceName}'";
                }
                if (Type == GattConsts.Uuids.AppearanceUuid)
                {
                    var value = BitConverter.ToUInt16(_value.Length == 2 ? _value :  new byte[] { 0x00, _value[0] }, 0); // UINT16 should have 2 bytes - if not - pad left with 0
         
                    return $"  {Type} GAP Appearance: {value}";
                }
                return $"  {GattConsts.GetNameFromUuid(Uuid.Create(Type.AsCanonicalBytes()))} {_value.ToHexString()} ({_value.Length} bytes)";
            }
            catch (Exception)
            {
                // Any decoding failure, such as a value too short for its type, yields this fixed
                // text instead of throwing.
                return "Malformed GattEntry";
            }
        }
        public AttErrorCode GetValue(ConnectionHandle connHandle, out byte[] value)
        {
            if (AttributeAccess!=null)
            {
                // For the Service Changed characteristic's CCCD, the per-connection subscription
                // comes from AttributeAccess rather than the stored value. GattEntityBase must be
                // an ICharacteristic here, because its Uuid is read through the cast. The answer
                // is the two-byte Indicate or None pattern, and _value is left unchanged.
                if (Type==CccdUuid && ((GattEntityBase as ICharacteristic).Uuid==ServiceChangedUuid))
                {
                    AttributeAccess.ReadServiceChangedSubscription(connHandle, out bool sendIndication);
                    value = sendIndication ? CccdHelper.Indicate : CccdHelper.None;
                    return AttErrorCode.Success;
                }

                AttErrorCode result;
                if (GattEntityBase is ICharacteristic)
                {
                    var char1 = GattEntityBase as ICharacteristic;
                    if (char1!=null && char1.Uuid==ClientSupportedFeaturesUuid)
                    {
                        // Client Supported Features is answered per connection as a single byte
                        // holding the options, without touching the cache.
                        AttributeAccess.ReadClientSupportedFeatures(connHandle, out ClientSupportedFeaturesOptions clientSupportedFeatures);
                        value = new byte[] {(byte) clientSupportedFeatures};
                        return AttErrorCode.Success;
                    }
                        
                    // Passing _value as the out target stores whatever the handler returns in the
                    // cache, and that same array is then handed back.
                    result = AttributeAccess.ReadCharacteristic(connHandle, char1, out _value);
                }
                else if (GattEntityBase is IDescriptor)
                {
                    result = AttributeAccess.ReadDescriptor(connHandle, GattEntityBase as IDescriptor, out _value);
                }
                else
                {
                    // An entity that is neither a characteristic nor a descriptor cannot be read
                    // through AttributeAccess.
                    value = null;
                    return AttErrorCode.UnlikelyError;
                }

                value = _value;
                return result;
            }

            // Without AttributeAccess the cached array itself is returned, not a copy.
            value = _value;
            return AttErrorCode.Success;

        }

        public AttErrorCode SetValue(ConnectionHandle connHandle, byte[] value, bool prepareWrite = false)
        {
            // The copy is taken first, so the cache changes even when the write is later rejected.
            // A null value throws from ToArray before anything else runs.
            _value = value.ToArray();
            if (AttributeAccess!=null)
            {
                // Every CCCD write is treated as a subscription change. ParseValue validates the
                // two bytes and throws InvalidGattDataException on bad input, which propagates to
                // the caller.
                if (Type==CccdUuid)
                {
                    var char1 = GattEntityBase as ICharacteristic;
                    if (char1.Uuid == ServiceChangedUuid)
                    {
                        // Only the Indicate option turns the Service Changed subscription on; any
                        // other valid value turns it off.
                        AttributeAccess.WriteServiceChangedSubscription(connHandle, SubscribeOptionsExtensions.ParseValue(value) == SubscribeOptions.Indicate);
                        return AttErrorCode.Success;
                    }
                    return AttributeAccess.Subscribe(connHandle, char1, SubscribeOptionsExtensions.ParseValue(value));
                }
                AttErrorCode result;
                if (GattEntityBase is ICharacteristic)
                {
                    var char1 = GattEntityBase as ICharacteristic;
                    if (char1 != null && char1.Uuid == ClientSupportedFeaturesUuid)
                    {
                        AttributeAccess.ReadClientSupportedFeatures(connHandle, out ClientSupportedFeaturesOptions clientSupportedFeatures);
                        var new1 = ClientSupportedFeaturesOptionsExtensions.ParseValue(value);
                        // When CheckIfAnyCleared returns true for the new options against the
                        // current ones, the write is refused with ValueNotAllowed and nothing is
                        // written through AttributeAccess.
                        if (clientSupportedFeatures.CheckIfAnyCleared(new1))
                        {
                            return AttErrorCode.ValueNotAllowed;
                        }
                        else
                        {
                            AttributeAccess.WriteClientSupportedFeatures(connHandle, new1);
                            return AttErrorCode.Success;
                        }
                    }
                    // The handler's result is returned as is; MaxValueSize and FixedSize are not
                    // checked anywhere in this method.
                    result = AttributeAccess.WriteCharacteristic(connHandle, char1, _value, prepareWrite);
                }
                else if (GattEntityBase is IDescriptor)
                {
                    result = AttributeAccess.WriteDescriptor(connHandle, GattEntityBase as IDescriptor, _value, prepareWrite);
                }
                else
                {
                    // Unlike GetValue, which returns UnlikelyError for this case, a write to such
                    // an entry throws.
                    throw new InvalidOperationException("Entry is not accessible");
                }
                return result;
            }
            return AttErrorCode.Success;
        }


        private GattEntry(Uuid type, ushort endHandle, AttributePermissions permissions, byte[] initialValue, int maxValueSize = -1, bool fixedSize = true, int requiredKeySize = 0)
        {
            Type = type;
            EndHandle = endHandle;
            Permissions = permissions;
            _value = initialValue;
            // A negative maxValueSize means "use the initial length", so initialValue must be
            // non-null in that case. For example, new byte[2] with -1 gives 2.
            MaxValueSize = maxValueSize >= 0 ? maxValueSize : initialValue.Length;
            FixedSize = fixedSize;
            RequiredKeySize = requiredKeySize;
        }

        public static GattEntry PrimaryService(ushort endHandle, Uuid name)
        {
            // The value is the service UUID in canonical byte form; the end of the service's
            // handle range is kept in EndHandle.
            return new GattEntry(GattConsts.Uuids.PrimaryServiceUuid, endHandle, AttributePermissions.Readable, name.AsCanonicalBytes());

        }

        public static GattEntry SecondaryService(ushort endHandle, Uuid name)
        {
            return new GattEntry(GattConsts.Uuids.SecondaryServiceUuid, endHandle, AttributePermissions.Readable, name.AsCanonicalBytes());
        }

        public static GattEntry IncludedService(Uuid includedName, ushort includedServiceHandle, ushort endHandle)
        {
            // Builds the included handle, the end handle and, only for a short UUID, the UUID
            // bytes. The entry's own EndHandle stays 0 because the range lives in the value.
            var data = BitConverter.GetBytes(includedServiceHandle);
            data = data.Concat(BitConverter.GetBytes(endHandle)).ToArray();
            if (includedName.IsShort)
                data = data.Concat(includedName.AsCanonicalBytes()).ToArray();

            return new GattEntry(GattConsts.Uuids.IncludeServiceUuid, 0, AttributePermissions.Readable, data);
        }

        public static GattEntry CharacteristicDefinition(ushort valueHandle, CharProperties properties, Uuid name)
        {
            // One property byte, two value-handle bytes, then the UUID, matching what ToString
            // decodes for declarations.
            var data = new byte[] { (byte)properties };
            data = data.Concat(BitConverter.GetBytes(valueHandle)).ToArray();
            data = data.Concat(name.AsCanonicalBytes()).ToArray();

            return new GattEntry(GattConsts.Uuids.CharacteristicUuid, 0, AttributePermissions.Readable, data); ;
        }

        public static GattEntry CharacteristicValue(Uuid name, AttributePermissions permissions, byte[] initialValue, int maxValueSize = -1, bool fixedSize = true, int requiredKeySize = 0)
        {
            // The attribute type is the characteristic's own UUID. Besides FromString, this is the
            // only factory that passes a key size; descriptor rows keep 0.
            return new GattEntry(name, 0, permissions, initialValue, maxValueSize, fixedSize, requiredKeySize);
        }

        public static GattEntry CharacteristicDescriptor(Uuid name, AttributePermissions permissions, byte[] initialValue, int maxValueSize=-1, bool fixedSize=true)
        {
            return new GattEntry(name, 0, permissions, initialValue, maxValueSize, fixedSize);
        }

        public static GattEntry ClientCharacteristicConfigurationDescriptor()
        {
            // Starts as two zero bytes, the same pattern as CccdHelper.None, with a maximum size
            // of two.
            return CharacteristicDescriptor(GattConsts.Uuids.CccdUuid, AttributePermissions.Readable | AttributePermissions.Write, new byte[2], 2);
        }

        public static GattEntry CharacteristicExtendedPropertiesDescriptor(CharacteristicExtendedProperties value)
        {
            // The flags are cast to a byte, so only their low eight bits are stored, followed by a
            // zero byte.
            return CharacteristicDescriptor(GattConsts.Uuids.CharacteristicExtendedPropertiesUuid, AttributePermissions.Readable, new[] { (byte)value, (byte)0}, 2);

        }

        /// <summary>
        /// Expects handle;type;endHandle;permissions;value[;keySize], where value looks like
        /// "B5|[1,2,3]". A leading B marks fixed size and any other first letter variable size, and
        /// the number after it is the maximum length. The part after | loses its first and last
        /// character before being split on commas into decimal bytes, so the example gives a
        /// fixed-size entry with maximum 5 and value {1,2,3}.
        /// </summary>
        public static GattEntry FromString(string csv, out ushort handle)
        {
            var pieces = csv.Split(';');
            if (pieces.Length<5)
            {
                throw new GattParseException("Invalid format. Expected 5 elements ('{0}')", csv);
            }
            // The handle is returned only through the out parameter; the entry's Handle property
            // is not set.
            handle = ushort.Parse(pieces[0]);
            var type = Uuid.Create(pieces[1]);
            var endHandle = ushort.Parse(pieces[2]);
            AttributePermissions permissions = (AttributePermissions)byte.Parse(pieces[3]);
            int reqSecKeyLen = 0;
            if (pieces.Length >= 6)
            {
                reqSecKeyLen = Int32.Parse(pieces[5]);
            }
            // A value part without | makes parts[1] throw IndexOutOfRangeException. An empty list
            // such as "[]" leaves one empty string, which byte.Parse rejects.
            var parts = pieces[4].Split('|');
            var fixedSize = parts[0].StartsWith("B");
            var maxLength = int.Parse(parts[0].Substring(1));
            var bytes = parts[1].Substring(1, parts[1].Length - 2).Split(',');
            // For example "B1|[1,2]" fails here, because two bytes exceed the maximum of 1.
            if (maxLength<bytes.Length)
            {
                throw new GattParseException("Value longer than max-value field ('{0}')", csv);
            }
            var data = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                data[i] = byte.Parse(bytes[i]);
            }
            return new GattEntry(type, endHandle, permissions, data, maxLength, fixedSize, reqSecKeyLen);
        }



    }
}
