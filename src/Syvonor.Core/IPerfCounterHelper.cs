/*
 * Interface for performance counters. It covers global and per-instance counter categories,
 * creation data for registering counters, per-connection instances keyed by ConnectionHandle, and
 * increment calls for HCI and ATT traffic.
 */
using System;
using Syvonor.Core.Domain;

namespace Syvonor.Core
{
    public interface IPerfCounterHelper : IDisposable
    {
        string GlobalCounterCategory { get; }
        string InstanceCounterCategory { get; }

        bool LoadGlobalCounters();

        System.Diagnostics.CounterCreationDataCollection GetCounterCreatationDataCollection(bool globalCounters);

        /// <summary>
        /// Creates the counter instance for one connection under the given name. RemoveInstance
        /// takes the same handle.
        /// </summary>
        void PrepareNewInstance(ConnectionHandle connectionHandle, string instanceName);

        void RemoveInstance(ConnectionHandle connectionHandle);

        void Hci_IncrCommandsSend();
        void Hci_IncrEventsReceived();
        void Hci_IncrLmpErrors();

        void Att_IncrPacketsReceived();
        void Att_IncrPacketsSend();
    }
}
