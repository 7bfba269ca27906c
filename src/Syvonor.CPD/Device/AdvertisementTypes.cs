/*
 * Flag enum of advertising report kinds; each member is one bit, so kinds combine by OR.
 */
using System;

namespace Syvonor.CPD.Device
{
    [Flags]
    public enum AdvertisementTypes {
        None = 0x000,
        ADV_IND = 0x001,
	    ADV_DIRECT_IND = 0x002,
	    ADV_SCAN_IND = 0x004,
	    ADV_NONCONN_IND = 0x008,
	    SCAN_RSP = 0x010,
        ADV_EXT_IND = 0x020
    }
}
