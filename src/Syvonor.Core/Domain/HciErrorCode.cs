/*
 * Names the one-byte HCI/LMP status codes, so a received status byte can be cast to HciErrorCode
 * and compared by name. Values are the raw bytes, from 0x00 up to 0x45, plus 0xFF. Not every byte
 * in that range has a name; casting an unnamed byte keeps its value, and ToString then prints the
 * number.
 */
namespace Syvonor.Core.Domain
{
    /// <summary>
    /// HCI/LMP Error Codes.
    /// </summary>
    /// <remarks>
    /// Source:
    /// http://www.bluetooth.org/Technical/AssignedNumbers/hci.htm
    /// http://asci.cs.ucl.ac.uk/viennacode/browser/lib/hci_header.php?rev=177
    /// </remarks>
    public enum HciErrorCode : byte
    {
        /// <summary>
        /// Zero is success, and any other value is either an error code or one of the local markers
        /// below.
        /// </summary>
        Success = 0x00,
        UnknownHciCommand = 0x01,
        UnknownConnectionIdentifier = 0x02,
        HardwareFailure = 0x03,
        PageTimeout = 0x04,
        AuthenticationFailure = 0x05,
        PINorKeyMissing = 0x06,
        MemoryCapacityExceeded = 0x07,
        ConnectionTimeout = 0x08,
        ConnectionLimitExceeded = 0x09,
        SynchronousConnectionLimitToDeviceExceeded = 0x0A,
        ACLConnectionAlreadyExists = 0x0B,
        HCICommandDisallowed = 0x0C,
        ConnectionRejectedDueToLimitedResources = 0x0D,
        ConnectionRejectedDueToSecurityReasons = 0x0E,
        ConnectionRejectedDueToUnacceptableAddress = 0x0F,
        ConnectionAcceptTimeoutExceeded = 0x10,
        UnsupportedFeatureOrParameterValue = 0x11,
        InvalidHCICommandParameters = 0x12,
        RemoteUserTerminatedConnection = 0x13,
        RemoteDeviceTerminatedConnectionDueToLowResources = 0x14,
        RemoteDeviceTerminatedConnectionDueToPowerOff = 0x15,
        ConnectionTerminatedByLocalHost = 0x16,
        RepeatedAttempts = 0x17,
        PairingNotAllowed = 0x18,
        UnknownLmpPdu = 0x19,
        UnsupportedRemoteFeatureOrUnsupportedLMPFeature = 0x1A,
        ScoOffsetRejected = 0x1B,
        ScoIntervalRejected = 0x1C,
        ScoAirModeRejected = 0x1D,
        InvalidLMPParametersOrInvalidLLParameters = 0x1E,
        UnspecifiedError = 0x1F,
        UnsupportedLMPParameterValueOrUnsupportedLLParameterValue = 0x20,
        RoleChangeNotAllowed = 0x21,
        LMPResponseTimeoutOrLLResponseTimeout = 0x22,
        LmpErrorTransactionCollision = 0x23,
        LmpPduNotAllowed = 0x24,
        EncryptionModeNotAcceptable = 0x25,
        LinkKeyCannotBeChanged = 0x26,
        RequestedQoSNotSupported = 0x27,
        InstantPassed = 0x28,
        PairingWithUnitKeyNotSupported = 0x29,
        DifferentTransactionCollision = 0x2A,
        QoSUnacceptableParameter = 0x2C,
        QoSRejected = 0x2D,
        ChannelClassificationNotSupported = 0x2E,
        InsufficientSecurity = 0x2F,
        ParameterOutOfMandatoryRange = 0x30,
        RoleSwitchPending = 0x32,
        ReservedSlotViolation = 0x24,
        RoleSwitchFailed = 0x35,
        ExtendedInquiryResponseTooLarge = 0x36,
        SecureSimplePairingNotSupportedByHost = 0x37,
        HostBusyPairing = 0x38,
        ConnectionRejectedDueToNoSuitableChannelFound = 0x39,
        ControllerBusy = 0x3A,
        UnacceptableConnectionParameters = 0x3B,
        DirectedAdvertisingTimeout = 0x3C,
        ConnectionTerminatedDueToMICFailure = 0x3D,
        ConnectionFailedToBeEstablished = 0x3E,
        MacConnectionFailed = 0x3F,
        CoarseClockAdjustmentRejectedButWillTryToAdjustUsingClockDragging = 0x40,
        Type0SubmapNotDefined = 0x41,
        UnknownAdvertisingIdentifier = 0x42,
        LimitReached = 0x43,
        OperationCancelledByHost = 0x44,
        PacketTooLong = 0x45,

        /// <summary>
        /// 0xFF sits far above the highest other code, 0x45, so it cannot clash with any of them.
        /// </summary>
        CustomGeneralFailure = 0xFF,

        /// <summary>
        /// 0x2B, a code the specification keeps reserved: used as "no status yet".
        /// </summary>
        Reserved = 0x2B,

        // Other names callers use for the values above.
        NO_ERROR = Success,
        /// <summary>
        /// Each alias has the same value as its target, so the two are one value. A switch cannot
        /// list both as cases, and ToString on such a value may return either name.
        /// </summary>
        ConnectionToleratedTimeoutExpired = ConnectionTimeout,
        ReadRemoteVersionInfoUnsupported = UnsupportedRemoteFeatureOrUnsupportedLMPFeature,
        Lmp_Ll_ResponseTimeout = LMPResponseTimeoutOrLLResponseTimeout,
        LMP_ERROR_TRANSACTION_COLLISION = LmpErrorTransactionCollision,
        UnacceptableConnectionParameter = UnacceptableConnectionParameters
    }
}
