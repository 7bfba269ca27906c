/*
 * A 64-bit flag set of supported LE features with one bit per member, from bit 0 to bit 27. A
 * value can combine several members, and bits above 27 have no name.
 */
using System;

namespace Nibelung.Domain
{
#pragma warning disable 1591
    [Flags]
    public enum LeSupportedFeatures : UInt64
    {
        None = 0,
        /// <summary>
        /// Shifting 1UL keeps every constant an unsigned 64-bit value; for example LEPing is 1UL
        /// &lt;&lt; 4, which is 0x10, and together with LEEncryption it gives 0x11.
        /// </summary>
        LEEncryption = 1UL << 0,
        ConnectionParametersRequestProcedure = 1UL << 1,
        ExtendedRejectIndication = 1UL << 2,
        SlaveInitiatedFeaturesExchange = 1UL << 3,
        LEPing = 1UL << 4,
        LEDataPacketLengthExtension = 1UL << 5,
        LLPrivacy = 1UL << 6,
        ExtendedScannerFilterPolicies = 1UL << 7,
        LE2MPhy = 1UL << 8,
        StableModulationIndexTransmitter = 1UL << 9,
        StableModulationIndexReceiver = 1UL << 10,
        LECodedPhy = 1UL << 11,
        LEExtendedAdvertising = 1UL << 12,
        LEPeriodicAdvertising = 1UL << 13,
        ChannelSelectionAlgorithmNr2 = 1UL << 14,
        LEPowerClass1 = 1UL << 15,
        MinimumNumberOfUsedChannelsProcedure = 1UL << 16,
        ConnectionCTERequest = 1UL << 17,
        ConnectionCTEResponse = 1UL << 18,
        ConnectionCTETransmitter = 1UL << 19,
        ConnectionCTEReceiver = 1UL << 20,
        AntennaSwitchingDuringCTETransmission = 1UL << 21,
        AntennaSwitchingDuringCTEReception = 1UL << 22,
        ReceivingConstantToneExtensions = 1UL << 23,
        PeriodicAdvertisingSyncTransferSender = 1UL << 24,
        PeriodicAdvertisingSyncTransferRecipient = 1UL << 25,
        SleepClockAccuracyUpdates = 1UL << 26,
        /// <summary>
        /// The highest named bit, 1UL &lt;&lt; 27, is 0x08000000.
        /// </summary>
        RemotePublicKeyValidation = 1UL << 27
    }
#pragma warning restore 1591
}
