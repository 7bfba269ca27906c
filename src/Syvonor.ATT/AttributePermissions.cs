/*
 * Bit flags for an attribute's read and write access requirements, one bit each, combined with
 * bitwise OR; Readable aliases Read.
 */
using System;

namespace Syvonor.ATT {
    [Flags]
    public enum AttributePermissions : byte {
        None          = 0,
        Read          = 1 << 0,
        Readable      = Read,
        Write         = 1 << 1,
        ReadEncrypt   = 1 << 2,
        WriteEncrypt  = 1 << 3,
        ReadAuthen    = 1 << 4,
        WriteAuthen   = 1 << 5,
        ReadAuthorize = 1 << 6,
        WriteAuthorize  = 1 << 7,
    }
}
