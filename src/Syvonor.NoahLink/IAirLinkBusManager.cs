using Syvonor.Communication.Base;
using System;

namespace Syvonor.NoahLink
{
    /// <summary>
    /// Monitor den USB-Bus und sende eine Event bei Plug or Unplug.
    /// </summary>
    public interface IAirLinkBusManager : IDisposable
    {
        /// <summary>
        /// Bestimmt, ob der Busmonitor aktuell aktiv ist.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Die Summe aus verschiedenen Event Flags ergibt ein USB-Plug- oder Unplug-Event.
        /// </summary>
        bool StartMonitor(BusMonitorFlags eventFlags);

        /// <summary>
        /// Stop AirLink Bus Monitor.
        /// </summary>
        void StopMonitor();

        /// <summary>
        /// Event wird aufgerufen, wenn ein AirLink eingesteckt wird.
        /// </summary>
        event AsyncEventHandler<BusEventArgs> OnAirLinkUSBEvent;
    }
}
