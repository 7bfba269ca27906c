/*
 * Byte-sized names for two vendor event codes, with None as zero.
 */
namespace Syvonor.Core.Domain
{
    public enum KnownVendorEvent : byte
    {
        None = 0x000,
        ProximityBeaconEvent = 0xFC,
        AfhDataEvent = 0xFE
    }
}
