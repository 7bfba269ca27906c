/*
 * Holds the credit, PDU size and timeout settings for a connection-oriented channel. None of the
 * values can change after construction. There are three ways to build one: the defaults, an
 * explicit set of values that is checked, or a field-by-field copy of another instance. ToString
 * lists all five values on one line.
 */
using System;

namespace Syvonor.Communication.Base.L2CAP
{
    public class ConnectionOrientedChannelSettings
    {
        public bool AutoGiveCredits { get; }
        public ushort AutoCreditsNotifyIsLessThanCredits { get; }
        public ushort DefaultPduSize { get; }
        public TimeSpan CoCSendTimeout { get; }
        public TimeSpan CoCDisconnectTimeout { get; }

        /// <summary>
        /// Default settings are assigned without any range check. Credits are given automatically
        /// with a notify threshold of 2000, and the PDU size is 65533, which is the top of the
        /// range the checked constructor accepts. Both timeouts come from NibelungOptionsDefaults.
        /// </summary>
        public ConnectionOrientedChannelSettings()
        {
            AutoGiveCredits                  = true;
            AutoCreditsNotifyIsLessThanCredits = 2000;
            DefaultPduSize                   = 65533;
            CoCSendTimeout                   = NibelungOptionsDefaults.GetCoCSendTimeout();
            CoCDisconnectTimeout             = NibelungOptionsDefaults.GetCoCDisconnectTimeout();
        }

        public ConnectionOrientedChannelSettings(bool autoGiveCredits, 
                                                 ushort autoCreditsNotifyIsLessThanCredits, 
                                                 ushort defaultPduSize, 
                                                 TimeSpan coCSendTimeout,
                                                 TimeSpan coCDisconnectTimeout)
        {
            // The PDU size is checked first, so an out-of-range size throws before any other
            // argument is looked at. For example, 22 and 65534 throw, while 23 and 65533 are both
            // accepted.
            if (defaultPduSize < 23 || defaultPduSize > 65533)
            {
                throw new ArgumentOutOfRangeException(nameof(defaultPduSize), "Valid range is 23 to 65533");
            }
            
            AutoGiveCredits                  = autoGiveCredits;
            AutoCreditsNotifyIsLessThanCredits = autoCreditsNotifyIsLessThanCredits;
            DefaultPduSize                   = defaultPduSize;

            // Whole milliseconds are compared after the cast to long. TimeSpan.Zero and 5 seconds
            // pass this check, while -1 ms throws. The disconnect timeout is checked the same way
            // on the next test, and neither timeout is stored until both have passed.
            if ((long)coCSendTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(coCSendTimeout), "Must be positive");
            }

            if ((long)coCDisconnectTimeout.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(coCDisconnectTimeout), "Must be positive");
            }

            CoCSendTimeout       = coCSendTimeout;
            CoCDisconnectTimeout = coCDisconnectTimeout;
        }

        /// <summary>
        /// Copies each of the five values from other. A null argument throws before anything is
        /// copied.
        /// </summary>
        public ConnectionOrientedChannelSettings(ConnectionOrientedChannelSettings other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            AutoGiveCredits                  = other.AutoGiveCredits;
            AutoCreditsNotifyIsLessThanCredits = other.AutoCreditsNotifyIsLessThanCredits;
            DefaultPduSize                   = other.DefaultPduSize;
            CoCSendTimeout                   = other.CoCSendTimeout;
            CoCDisconnectTimeout             = other.CoCDisconnectTimeout;
        }

        public override string ToString()
        {
            return $"{nameof(AutoGiveCredits)}: {AutoGiveCredits}, " + 
                   $"{nameof(AutoCreditsNotifyIsLessThanCredits)}: {AutoCreditsNotifyIsLessThanCredits}, " +
                   $"{nameof(DefaultPduSize)}: {DefaultPduSize}, " +
                   $"{nameof(CoCSendTimeout)}: {CoCSendTimeout}, " + 
                   $"{nameof(CoCDisconnectTimeout)}: {CoCDisconnectTimeout}";
        }
    }
}
