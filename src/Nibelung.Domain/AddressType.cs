/*
 * Names the four one-byte address kinds, public or random, each as a device or an identity
 * address.
 */
using System;
// ReSharper disable InconsistentNaming

namespace Nibelung.Domain
{
    [CLSCompliant(true)]
    public enum AddressType : byte
    {
        PublicDeviceAddress = 0x00,
        RandomDeviceAddress = 0x01,
        PublicIdentityAddress = 0x02,
        RandomIdentityAddress = 0x03
    }
}
