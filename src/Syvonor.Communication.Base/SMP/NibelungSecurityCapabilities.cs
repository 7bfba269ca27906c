/*
 * Flag set of pairing security requests; members combine with bitwise OR, for example
 * RequestBonding | RequestMitm gives 0x09.
 */
using System;

namespace Syvonor.Communication.Base.SMP
{
    /// <summary>
    /// Bits 0-1 select bonding, the rest mirror the pairing AuthReq flags.
    /// </summary>
    [Flags]
    public enum NibelungSecurityCapabilities
    {
        None = 0,
        RequestBonding = (1 << 0),
        ReservedBondingType01 = (1 << 1),
        ReservedBondingType02 = (1 << 2),
        RequestMitm = (1 << 3),
        RequestLeSecurePairing = (1 << 4),
        RequestKeypress = (1 << 5),
        Reserved01 = (1 << 6),
        Reserved02 = (1 << 7),
        /// <summary>
        /// Bit 8 (0x100) does not fit in a byte; the underlying type is int, so it is still
        /// representable.
        /// </summary>
        Reserved03 = (1 << 8),
        /// <summary>
        /// The aliases reuse bits 0, 3 and 4 and add no new flags.
        /// </summary>
        Bonding = RequestBonding,
        Mitm = RequestMitm,
        SecureConnections = RequestLeSecurePairing,
    }
}
