/*
 * Feeds Windows performance counters in two categories: a global set and per-connection sets keyed
 * by ConnectionHandle. LoadGlobalCounters must succeed first; until it builds the global
 * dictionary, PrepareNewInstance and both increment paths do nothing. PrepareNewInstance adds
 * per-connection sets and RemoveInstance disposes them, with a lock guarding that shared
 * dictionary. Only six Incr methods reach a counter; the rest have empty bodies. Dispose releases
 * the counters and nulls both dictionaries.
 */
namespace Syvonor.Core;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Domain;
using Logging;

[ExcludeFromCodeCoverage]
public class PerfCounterHelper : IPerfCounterHelper, IDisposable
{
    private static ILogger Logger => LogManager.GetLogger<PerfCounterHelper>();

    private const string GlobalCategory = "CPD Performance";
    private const string InstancedCategory = "CPD Connections";

    /// <summary>
    /// CounterInfo stores its bool argument as Instance but reads it back as IsGlobal, so true
    /// marks a global counter. The last two entries reuse the ATT names inside the per-connection
    /// category.
    /// </summary>
    private readonly CounterInfo[] _counterInfo =
    [
        new("HCI Commands Send", "", true, PerformanceCounterType.NumberOfItems32, Counters.Hci_CommandsSend),
        new("HCI Events Received", "", true, PerformanceCounterType.NumberOfItems32, Counters.Hci_EventsReceived),
        new("HCI LMP Errors Received", "", true, PerformanceCounterType.NumberOfItems32, Counters.Hci_LmpErrors),
        new("ATT Packets Received", "", true, PerformanceCounterType.NumberOfItems32, Counters.Att_PacketsReceived),
        new("ATT Packets Send", "", true, PerformanceCounterType.NumberOfItems32, Counters.Att_PacketsSend),

        new("ATT Packets Received", "", false, PerformanceCounterType.NumberOfItems32,
            Counters.Att_ConnectionPacketsReceived),
        new("ATT Packets Send", "", false, PerformanceCounterType.NumberOfItems32,
            Counters.Att_ConnectionPacketsSend)
    ];

    /// <summary>
    /// Null until LoadGlobalCounters succeeds and again after Dispose. The increment paths and
    /// PrepareNewInstance treat it as the on/off switch.
    /// </summary>
    private Dictionary<Counters, PerformanceCounter> _counters;
    private Dictionary<ConnectionHandle, Dictionary<Counters, PerformanceCounter>> _instancedCounters;

    /// <summary>
    /// Guards only _instancedCounters. _counters is assigned once and read without locking.
    /// </summary>
    private readonly object _instanceUpdateLock;

    public PerfCounterHelper()
    {
        _instancedCounters = new Dictionary<ConnectionHandle, Dictionary<Counters, PerformanceCounter>>();
        _instanceUpdateLock = new object();
    }

    public string GlobalCounterCategory => GlobalCategory;
    public string InstanceCounterCategory => InstancedCategory;

    public bool LoadGlobalCounters()
    {
        Logger.Debug("LoadGlobalCounters()");

        // A repeated call returns true without rebuilding, so the global counters are created at
        // most once per helper.
        if (_counters != null)
        {
            Logger.Debug("Performance Counters already started!");
            return true;
        }

        // If the category is not registered on the machine, counting stays off and the method
        // reports false.
        if (!PerformanceCounterCategory.Exists(GlobalCategory))
        {
            Logger.Debug("Global Category '{0}' not configured. Disabling Performance Counters!", GlobalCategory);
            return false;
        }

        // Any exception while creating the counters leaves _counters null, because ToDictionary
        // throws before the assignment, so counting stays disabled.
        try
        {
            // ReSharper disable once UseObjectOrCollectionInitializer
            _counters = _counterInfo.Where(ci => ci.IsGlobal)
                .ToDictionary(ci => ci.Index, ci => ci.GetPerformanceCounter(null));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Error configuring Performance Counters. Disabling Performance Counters!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Supplies the CounterCreationData needed to register either category, filtered on the same
    /// IsGlobal flag as the loaders. With the current table, true yields five entries and false
    /// yields two.
    /// </summary>
    public CounterCreationDataCollection GetCounterCreatationDataCollection(bool globalCounters)
    {
        return new CounterCreationDataCollection(
            globalCounters
                ? _counterInfo.Where(ci => ci.IsGlobal).Select(ci => ci.GetCounterCreationData()).ToArray()
                : _counterInfo.Where(ci => !ci.IsGlobal).Select(ci => ci.GetCounterCreationData()).ToArray());
    }


    public void PrepareNewInstance(ConnectionHandle connectionHandle, string instanceName)
    {
        if (instanceName == null)
        {
            throw new ArgumentNullException(nameof(instanceName));
        }

        // Per-connection counters are created only once the global set is loaded; otherwise the
        // call quietly does nothing.
        if (_counters == null)
        {
            return;
        }

        Logger.Debug("Adding New Instance. Connection Handle: {0}, Instance Name: {1}", connectionHandle, instanceName);

        // The counters are built outside the lock so that only the dictionary write is serialized.
        // A repeated handle overwrites its earlier entry.
        var counter = _counterInfo.Where(ci => !ci.IsGlobal)
            .ToDictionary(ci => ci.Index, ci => ci.GetPerformanceCounter(instanceName));

        lock (_instanceUpdateLock)
        {
            _instancedCounters[connectionHandle] = counter;
        }
    }

    public void RemoveInstance(ConnectionHandle connectionHandle)
    {
        Logger.Debug("Removing instance with Connection Handle: {0}", connectionHandle);

        Dictionary<Counters, PerformanceCounter> counter;

        // Lookup and removal happen together under the lock, so two concurrent removals cannot
        // both obtain the same set.
        lock (_instanceUpdateLock)
        {
            if (!_instancedCounters.TryGetValue(connectionHandle, out counter))
            {
                return;
            }

            _instancedCounters.Remove(connectionHandle);
        }

        // Disposal runs outside the lock, because the set is already unreachable through the
        // dictionary.
        foreach (var c in counter.Values)
        {
            c.Dispose();
        }
    }

    private void IncrementCounter(Counters counterIndex)
    {
        // The indexer throws if the key is absent from the global set; every caller of this
        // overload passes a global enum value.
        _counters?[counterIndex]?.Increment();
    }

    private void IncrementCounter(ConnectionHandle connectionHandle, Counters counterIndex)
    {
        if (_counters == null)
        {
            return;
        }

        Dictionary<Counters, PerformanceCounter> counters;

            lock (_instanceUpdateLock)
            {
            // An unknown handle leaves counters null, so the increment below is skipped.
            _instancedCounters.TryGetValue(connectionHandle, out counters);
        }

        counters?[counterIndex]?.Increment();
    }
    
    public void Hci_IncrCommandsSend()
    {
        IncrementCounter(Counters.Hci_CommandsSend);
    }

    public void Hci_IncrEventsReceived()
    {
        IncrementCounter(Counters.Hci_EventsReceived);
    }

    public void Hci_IncrLmpErrors()
    {
        IncrementCounter(Counters.Hci_LmpErrors);
    }

    /// <summary>
    /// Methods with empty bodies, like this one, record nothing when called.
    /// </summary>
    public void Hci_IncrErrorResponseReceived()
    {
    }

    public void Hci_IncrSuccessResponseReceived()
    {
    }

    public void Hci_IncrDataPacketsReceived()
    {
    }

    public void Hci_IncrDataPacketsSend()
    {
    }

    public void Hci_IncrConnectionsCreated()
    {
    }

    public void Hci_IncrConnectionsClosed()
    {
    }

    public void L2Cap_IncrSignallingReceoved()
    {
    }

    public void L2Cap_IncrSignallingChannelMapChanged()
    {
    }

    public void Att_IncrPacketsReceived()
    {
        IncrementCounter(Counters.Att_PacketsReceived);
    }

    public void Att_IncrPacketsSend()
    {
        IncrementCounter(Counters.Att_PacketsSend);
    }

    public void Hci_IncrConnectionUpdates(int connectionHandle)
    {
    }

    /// <summary>
    /// Takes a ConnectionHandle and counts into that connection's set, unlike the int-handle
    /// overloads nearby, which are empty.
    /// </summary>
    public void Att_IncrPacketsReceived(ConnectionHandle connectionHandle)
    {
        IncrementCounter(connectionHandle, Counters.Att_ConnectionPacketsReceived);
    }

    public void Att_IncrPacketsSend(int connectionHandle)
    {
    }

    public void Att_IncrErrorResponseReceived(int connectionHandle)
    {
    }

    public void Att_IncrErrorResponseSend(int connectionHandle)
    {
    }

    public void Att_IncrSuccessResponseReceived(int connectionHandle)
    {
    }

    public void Att_IncrSuccessResponseSend(int connectionHandle)
    {
    }

    public void Gatt_IncrCharacteristicsRead(int connectionHandle)
    {
    }

    public void Gatt_IncrCharacteristicsWrite(int connectionHandle)
    {
    }

    public void Gatt_IncrCharacteristicsWriteNoResponse(int connectionHandle)
    {
    }

    public void Gatt_IncrNotificationsReceived(int connectionHandle)
    {
    }

    public void Gatt_IncrIndicationsReceived(int connectionHandle)
    {
    }

    protected virtual void Dispose(bool disposing)
    {
        // _disposed turns repeated calls into no-ops, and a call with disposing false does
        // nothing.
        if (disposing && !_disposed)
        {
            _disposed = true;
            // Instance counters only exist if the global set was loaded, since PrepareNewInstance
            // requires it, so skipping both when _counters is null loses nothing.
            if (_counters != null)
            {
                try
                {
                    foreach (var counter in _counters.Values)
                    {
                        counter.Dispose();
                    }

                    lock (_instanceUpdateLock)
                    {
                        foreach (var counter in _instancedCounters.Values.SelectMany(ic => ic.Values))
                        {
                            counter.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the disposal loop early but is only logged, and both
                    // dictionaries are still cleared below.
                    Logger.Warn(ex, "Error disposing Performance Counters");
                }

                // With both dictionaries null, later increment calls become no-ops.
                _counters = null;
                _instancedCounters = null;
            }
        }
    }

    /// <summary>
    /// Keys into _counters and the per-connection dictionaries; each CounterInfo entry binds one
    /// value to a counter name.
    /// </summary>
    private enum Counters
    {
        Hci_CommandsSend,
        Hci_EventsReceived,
        Hci_LmpErrors,
        Att_PacketsReceived,
        Att_PacketsSend,

        //ReSharper disable once InconsistentNaming
        Att_ConnectionPacketsReceived,
        //ReSharper disable once InconsistentNaming
        Att_ConnectionPacketsSend
    }

    private bool _disposed;


    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Describes one counter: its name, help text, type, global flag and enum key. It builds either
    /// a live counter or that counter's registration data.
    /// </summary>
    private class CounterInfo
    {
        public CounterInfo(string name, string help, bool instance, PerformanceCounterType counterType,
                           Counters index)
        {
            Name = name;
            // A null or empty help string falls back to the name, which applies to every entry in
            // the table because each passes "".
            Help = String.IsNullOrEmpty(help) ? name : help;
            Instance = instance;
            CounterType = counterType;
            Index = index;
        }

        public string Name { get; }
        public string Help { get; }

        public bool Instance { get; }
        public PerformanceCounterType CounterType { get; }

        public bool IsGlobal => Instance;

        public Counters Index { get; }

        /// <summary>
        /// A null instance name selects the global category, and any other name creates a
        /// per-connection instance. The false argument opens the counter writable so that Increment
        /// works.
        /// </summary>
        public PerformanceCounter GetPerformanceCounter(string instanceName)
        {
            if (instanceName == null)
            {
                return new PerformanceCounter(GlobalCategory, Name, false);
            }

            return new PerformanceCounter(InstancedCategory, Name, instanceName, false);
        }

        public CounterCreationData GetCounterCreationData()
        {
            return new CounterCreationData(Name, Help, CounterType);
        }
    }
}
