/*
 * Fixed byte offsets for reading the fields of one extended advertising report out of a raw event
 * buffer. The data length sits at offset 23 and its bytes start at 24.
 */
namespace Syvonor.HCI.Manager.Event
{
    class AdvertisingFormats
    {
        public struct ExtendedAdvertisingReport
        {
            public const int EventTypeOffset = 0;

            public const int AddressTypeOffset = 2;
            /// <summary>
            /// The address spans the six bytes 3 to 8, since the next named field starts at 9.
            /// </summary>
            public const int AddressOffset = 3;

            public const int PrimaryPhyOffset = 9;

            public const int SecondaryPhyOffset = 10;

            public const int AdvertisingSidOffset = 11;

            public const int TxPowerOffset = 12;
            public const int RSSIOffset = 13;

            public const int PeriodicAdvIntervalOffset = 14;

            public const int DirectAddressTypeOffset = 16;
            /// <summary>
            /// The direct address likewise takes six bytes, 17 to 22, ending just before the data
            /// length.
            /// </summary>
            public const int DirectAddressOffset = 17;

            public const int DataLengthOffset = 23;
            public const int DataStartOffset = 24;
        }
    }
}
