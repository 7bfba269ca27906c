/*
 * Bit flags selecting which bus events and device types get monitored.
 */
using System;

namespace Syvonor.NoahLink
{
    [Flags]
    public enum BusMonitorFlags
    {
        None = 0,
        MonitorPlugEvent = 1,
        MonitorUnplugEvent = 2,
        MonitorAirLink = 4,
        MonitorHID = 8,
        /// <summary>
        /// Composite masks: AllEvents is 3 and AllTypes is 12.
        /// </summary>
        AllEvents = MonitorPlugEvent | MonitorUnplugEvent,
        AllTypes = MonitorAirLink | MonitorHID
    }
}
