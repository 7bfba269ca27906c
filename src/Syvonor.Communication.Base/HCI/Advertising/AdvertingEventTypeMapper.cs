/*
 * Turns an AdvertisingEventType value into display text: each of the seven named cases returns its
 * own enum member name, and any other value falls through to a hex label built from its byte
 * value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI.Advertising
{
    public static class AdvertingEventTypeMapper
    {
        //Mapps the advertising type to a string with the constants defined in the specification
        public static string MapTypeToString(AdvertisingEventType advertisingEventType)
        {
            switch (advertisingEventType)
            {
                // Because nameof yields the member name at compile time, renaming an enum member
                // also changes the text returned here.
                case AdvertisingEventType.ADV_DIRECT_IND:
                    return nameof(AdvertisingEventType.ADV_DIRECT_IND);
                case AdvertisingEventType.ADV_IND:
                    return nameof(AdvertisingEventType.ADV_IND);
                case AdvertisingEventType.ADV_NONCONN_IND:
                    return nameof(AdvertisingEventType.ADV_NONCONN_IND);
                case AdvertisingEventType.ADV_SCAN_IND:
                    return nameof(AdvertisingEventType.ADV_SCAN_IND);
                case AdvertisingEventType.SCAN_RSP_to_ADV_IND:
                    return nameof(AdvertisingEventType.SCAN_RSP_to_ADV_IND);
                case AdvertisingEventType.SCAN_RSP_to_ADV_SCAN_IND:
                    return nameof(AdvertisingEventType.SCAN_RSP_to_ADV_SCAN_IND);
                case AdvertisingEventType.ADV_EXT_IND:
                    return nameof(AdvertisingEventType.ADV_EXT_IND);
            }
            // A value with no named case is cast to byte and printed in upper-case hex, so 27
            // gives "Unknown Event Type (0x1B)".
            return string.Format("Unknown Event Type (0x{0:X})", (byte)advertisingEventType);
        }
    }
}
