// ReSharper disable InconsistentNaming
#pragma warning disable 1591

using System;


namespace Nibelung.Domain.DataTypes
{
    /// <summary>
    /// Type codes of advertising data fields; every named code fits in one byte except Unknown,
    /// which is 65535 so it cannot match any code read from a byte.
    /// </summary>
    public enum DataFieldType
    {
        None = 0x00,
        Flags = 0x01,
        IncompleteUuid16 = 0x02,
        CompleteUuid16 = 0x03,
        IncompleteUuid32 = 0x04,
        CompleteUuid32 = 0x05,
        IncompleteUuid128 = 0x06,
        CompleteUuid128 = 0x07,
        ShortenedLocalName = 0x08,
        CompleteLocalName = 0x09,
        TxPowerLevel = 0x0A,
        /// <summary>
        /// The codes 0x0B and 0x0C have no member, so a cast from either byte gives an unnamed enum
        /// value.
        /// </summary>
        DeviceClass = 0x0D,
        SimplePairingHashC192 = 0x0E,
        SimplePairingRandomizerR192 = 0x0F,
        SecurityManagerTk = 0x10,
        SecurityManagerOobFlags = 0x11,
        SlaveConnectionInterval = 0x12,
        ServiceSolicitationUuid16 = 0x14,
        ServiceSolicitationUuid128 = 0x15,
        ServiceDataUuid16 = 0x16,
        PublicTargetAddress = 0x17,
        RandomTargetAddress = 0x18,
        Appearance = 0x19,
        AdvertisingInterval = 0x1A,
        LEBTDeviceAddress = 0x1B,
        LERole = 0x1C,
        SimplePairingHashC256 = 0x1D,
        SimplePairingRandomizerR256 = 0x1E,
        ServiceSolicitationUuid32 = 0x1F,
        ServiceDataUuid32 = 0x20,
        ServiceDataUuid128 = 0x21,
        LESecureConnectionsConfirmationValue = 0x22,
        LESecureConnectionsRandomValue = 0x23,
        Uri = 0x24,
        IndoorPositioning = 0x25,
        TransportDiscoveryData = 0x26,
        LESupportedFeatures = 0x27,
        ChannelMapUpdateIndication = 0x28,
        PbAdv = 0x29,
        MeshMessage = 0x2A,
        MeshBeacon = 0x2B,
        /// <summary>
        /// The codes from 0x2C up to 0x3C have no member.
        /// </summary>
        ThreeDInformation = 0x3D,
        ManufacturerSpecificData = 0xFF,
        /// <summary>
        /// UnknownDataType is built with this value and keeps the real one-byte code in its own
        /// property.
        /// </summary>
        Unknown = 65535,
    }

    /// <summary>
    /// Each member is a single bit, so values combine with OR; for example 0x06 is
    /// LEGeneralDiscoverableMode together with BREDRNotSupported.
    /// </summary>
    [Flags]
    public enum DataTypeFlags
    {
        None = 0x0,
        LELimitedDiscoverableMode = 0x1,
        LEGeneralDiscoverableMode = 0x02,
        BREDRNotSupported = 0x04,
        SimultaneousLEandBREDRController = 0x08,
        /// <summary>
        /// 0x010 is simply 0x10, the fifth bit.
        /// </summary>
        SimultaneousLEandBREDRHost = 0x010,
    }

    /// <summary>
    /// Byte-sized role codes where 0x00 to 0x03 name the four supported role combinations.
    /// </summary>
    public enum LeRole : byte
    {
        OnlyPeripheralRoleSupported = 0x00,
        OnlyCentralRolesupported = 0x01,
        PeripheralAndCentralRoleSupportedPeripheralPrefered = 0x02,
        PeripheralAndCentralRoleSupportedCentralPrefered = 0x03,
        Reserved = 0x04,
    }

}
