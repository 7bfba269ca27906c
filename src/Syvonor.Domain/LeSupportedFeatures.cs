/*
 * Flag bits for supported LE features, one bit per feature at positions 0 to 27 of a 64-bit mask.
 * Features combine by OR, e.g. LEEncryption | LEPing = 0x11. Shifting 0x0001UL keeps every value
 * unsigned and 64 bits wide.
 */
#region

using System;

#endregion

namespace Syvonor.Domain
{
	[Flags]
	public enum LeSupportedFeatures: ulong
	{
		None = 0UL,
		/// <summary>
		/// Each shift gives a single bit, e.g. &lt;&lt; 8 gives 0x100 for LE2MPhy.
		/// </summary>
		LEEncryption = 0x0001UL << 0,
		ConnectionParametersRequestProcedure = 0x0001UL << 1,
		ExtendedRejectIndication = 0x0001UL << 2,
		SlaveInitiatedFeaturesExchange = 0x0001UL << 3,
		LEPing = 0x0001UL << 4,
		LEDataPacketLengthExtension = 0x0001UL << 5,
		LLPrivacy = 0x0001UL << 6,
		ExtendedScannerFilterPolicies = 0x0001UL << 7,
		LE2MPhy = 0x0001UL << 8,
		StableModulationIndexTransmitter = 0x0001UL << 9,
		StableModulationIndexReceiver = 0x0001UL << 10,
		/// <summary>
		/// Bit 11 has no member, so the values jump from 0x400 to 0x1000.
		/// </summary>
		LEExtendedAdvertising = 0x0001UL << 12,
		LEPeriodicAdvertising = 0x0001UL << 13,
		ChannelSelectionAlgorithmNr2 = 0x0001UL << 14,
		LEPowerClass1 = 0x0001UL << 15,
		MinimumNumberOfUsedChannelsProcedure = 0x0001UL << 16,
		ConnectionCTERequest = 0x0001UL << 17,
		ConnectionCTEResponse = 0x0001UL << 18,
		ConnectionCTETransmitter = 0x0001UL << 19,
		ConnectionCTEReceiver = 0x0001UL << 20,
		AntennaSwitchingDuringCTETransmission = 0x0001UL << 21,
		AntennaSwitchingDuringCTEReception = 0x0001UL << 22,
		ReceivingConstantToneExtensions = 0x0001UL << 23,
		PeriodicAdvertisingSyncTransferSender = 0x0001UL << 24,
		PeriodicAdvertisingSyncTransferRecipient = 0x0001UL << 25,
		SleepClockAccuracyUpdates = 0x0001UL << 26,
		RemotePublicKeyValidation = 0x0001UL << 27
	}
}
