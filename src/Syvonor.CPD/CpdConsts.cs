/*
 * Gathers fixed defaults for the CPD layer: LE scan timing and filtering, connection-oriented
 * channel limits, and pairing settings for the security manager. Every value is a static readonly
 * field or a const, so callers share the same values and need no setup or call order.
 */
using System;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.SMP;
using Syvonor.GAP.Domain;

namespace Syvonor.CPD
{
    public static class CpdConsts
    {
        /// <summary>
        /// A TimeSpan of -1 ms is the .NET value that wait and timeout APIs treat as an infinite
        /// wait.
        /// </summary>
        public static readonly TimeSpan WaitIndefinitely = TimeSpan.FromMilliseconds(-1);

        public static class Scan
        {
            /// <summary>
            /// A 30 ms window in a 60 ms interval keeps the radio listening half of each cycle,
            /// while the fast pair (18.75 and 18.75) listens the whole time.
            /// </summary>
            public static readonly double ScanIntervalMs = 60;
            public static readonly double ScanWindowMs = 30;
            public static readonly double ScanFastIntervalMs = 18.75;
            public static readonly double ScanFastWindowMs = 18.75;
            public static readonly FilterPolicy FilterPolicy = FilterPolicy.AcceptAll;
            public static readonly FilterPolicy FilterPolicyWithWhiteList = FilterPolicy.AcceptAllWithWhiltelist;
            /// <summary>
            /// ORs together four undirected event types, so directed advertising events are left
            /// out of this filter.
            /// </summary>
            public static readonly AdvertingEventTypeFilters AdvertingEventTypeFilters = AdvertingEventTypeFilters.ConnectableScannableUndirected
                | AdvertingEventTypeFilters.ConnectableUndirected | AdvertingEventTypeFilters.ScannableUndirected | AdvertingEventTypeFilters.NonConnectableUndirected;
        }

        public static class ConnectionOrientedChannels
        {
            public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);
            public const ushort MinMtu = 23;
        }

        public static class BondingDefaults
        {
            /// <summary>
            /// Min and max are both 16, so pairing accepts only 16-byte keys.
            /// </summary>
            public const int MinKeySize = 16;
            public const int MaxKeySize = 16;
            public const IoCapabilities DefaultCapabilities = IoCapabilities.NoInputNoOutput;
            public const bool RequestBonding = true;
            public const OobDataFlags OobDataFlags = OobDataFlags.OobAuthNotPresent;
            public const bool UseSecureConnections = true;
        }
    }
}
