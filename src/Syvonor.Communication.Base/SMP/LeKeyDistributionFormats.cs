/*
 * One-byte key distribution flags with bits 4 to 7 reserved; later names alias the first bits,
 * e.g. SendEncKey is EncKey (1) and SendIdKey is IdKey (2).
 */
using System;

namespace Syvonor.Communication.Base.SMP
{
    [Flags]
    public enum LeKeyDistributionFormats:byte
    {
        None = 0,
        EncKey = (1 << 0),
        IdKey = (1 << 1),
        Sign = (1 << 2),
        LinkKey = (1 << 3),
        Reserved00 = (1 << 4),
        Reserved01 = (1 << 5),
        Reserved02 = (1 << 6),
        Reserved03 = (1 << 7),
        EncryptionKey = EncKey,
        IdentityKey = IdKey,
        SigningKey = Sign,
        SendEncKey = EncKey,
        SendIdKey = IdKey
    }
}
