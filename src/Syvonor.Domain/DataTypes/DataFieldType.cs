/*
 * Numbers the advertising data field types. Members from 0x01 to 0xFF hold the one-byte type code
 * of a field. Two further values above a byte mark raw data and unrecognised types. A closing
 * block of aliases gives second names for the same codes. Because the underlying type is int, the
 * wide values fit, and casting any byte gives a member, named or not.
 */
namespace Syvonor.Domain.DataTypes
{
	public enum DataFieldType : int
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
		/// Codes 0x0B and 0x0C have no member here, so casting either one gives an unnamed value.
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
		BIGInfo = 0x2C,
		BroadcastCode = 0x2D,
		ResolvableSetIdentifier = 0x2E,
		BroadcastName = 0x30,
		EncryptedAdvertisingData = 0x31,
		PeriodicAdvertisingResponseTimingInfo = 0x32,
		ThreeDInformation = 0x3D,
		ManufacturerSpecificData = 0xFF,
		/// <summary>
		/// 0xFFFE and 0xFFFF exceed a byte, so no one-byte type code read from a field can equal
		/// them; they only tag data decoded outside the normal per-code path.
		/// </summary>
		RawAdvertisingData = 0xFFFE,
		Unknown = 0xFFFF,

		// The names of the Bluetooth assigned numbers list that DataTypeDecoder uses for the
		// values above. They come last, so DataFieldTypeMapper names each value by the member
		// declared first.
		IncompleteListOf16BitServiceClassUIDs = IncompleteUuid16,
		/// <summary>
		/// Each alias is a separate name for an existing value; an equality test such as
		/// CompleteListOf16BitServiceClassUIDs == CompleteUuid16 is true, so a switch can't have a
		/// case for both.
		/// </summary>
		CompleteListOf16BitServiceClassUIDs = CompleteUuid16,
		IncompleteListOf32BitServiceClassUIDs = IncompleteUuid32,
		CompleteListOf32BitServiceClassUIDs = CompleteUuid32,
		IncompleteListOf128BitServiceClassUIDs = IncompleteUuid128,
		CompleteListOf128BitServiceClassUIDs = CompleteUuid128,
		ClassOfDevice = DeviceClass,
		/// <summary>
		/// SecurityManagerTK differs from SecurityManagerTk only by case; C# treats them as
		/// distinct names, and case-insensitive parsing can match either one.
		/// </summary>
		SecurityManagerTK = SecurityManagerTk,
		SecurityManagerOOB = SecurityManagerOobFlags,
		SlaveConnectionIntervalRange = SlaveConnectionInterval,
		ListOf16BitServiceSolicitationUUIDs = ServiceSolicitationUuid16,
		ListOf128BitServiceSolicitationUUIDs = ServiceSolicitationUuid128,
		ServiceDataWith16BitUUID = ServiceDataUuid16,
		LeBluetoothDeviceAddress = LEBTDeviceAddress,
		/// <summary>
		/// LeRole and LERole, like URI and Uri, differ only by case and share one value.
		/// </summary>
		LeRole = LERole,
		ListOf32BitServiceSolicitationUUIDs = ServiceSolicitationUuid32,
		ServiceDataWith32BitUUID = ServiceDataUuid32,
		ServiceDataWith128BitUUID = ServiceDataUuid128,
		URI = Uri,
		PeriodicAdvertisingResponseTimingInformation = PeriodicAdvertisingResponseTimingInfo,
		ThreeDInformationData = ThreeDInformation
	}
}
