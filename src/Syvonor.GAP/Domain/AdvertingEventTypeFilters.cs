using System;

namespace Syvonor.GAP.Domain
{
    /// <summary>
    /// Kinds of advertising event a discovery reports, told apart by the connectable, scannable
    /// and directed bits of a report's event type. A report passes when its kind is set here.
    /// </summary>
    [Flags]
    public enum AdvertingEventTypeFilters
    {
        ConnectableScannableUndirected = 1 << 0,
        ConnectableUndirected = 1 << 1,
        ScannableUndirected = 1 << 2,
        NonConnectableUndirected = 1 << 3,
        ConnectableDirected = 1 << 4,
        ScannableDirected = 1 << 5,
        NonConnectableDirected = 1 << 6,
    }
}
