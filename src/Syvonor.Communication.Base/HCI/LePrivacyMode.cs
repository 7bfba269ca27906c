/*
 * Two privacy modes, 0 and 1; NetworkPrivacy and Resolvable alias NetworkPrivacyMode, which is
 * also the default.
 */
using System;

namespace Syvonor.Communication.Base.HCI
{
    [Flags]
    public enum LePrivacyMode : byte
    {
        NetworkPrivacyMode = 0x00,
        DevicePrivacyMode = 0x01,
        NetworkPrivacy = NetworkPrivacyMode,
        Resolvable = NetworkPrivacyMode
    }

}
