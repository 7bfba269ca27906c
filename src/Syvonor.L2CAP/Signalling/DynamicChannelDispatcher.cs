/*
 * Holds packets for dynamically created channels until they are activated, then passes them to
 * OnPacketDispatch handlers. A queue keyed by connection handle and channel id exists from
 * RegisterNewChannel until ActivateChannelAsync drains it or CancelNewChannel discards it. While
 * it exists, IsReservedChannel is true and data and credit packets are appended in arrival order.
 * Without a queue, packets are dispatched at once, except credits for a channel never activated,
 * which start a queue of their own. _queueLock guards both collections, and handlers always run
 * outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Core.Domain;
using Syvonor.Logging;
// ReSharper disable InconsistentlySynchronizedField

namespace Syvonor.L2CAP.Signalling
{
  public sealed class DynamicChannelDispatcher : IDynamicChannelDispatcher, IDisposable
  {
    private readonly ConcurrentDictionary<int, List<QueuedPackage>> _queuedPackages;
    /// <summary>
    /// Read and written under _queueLock.
    /// </summary>
    private readonly HashSet<int> _activatedChannels;


    /// <summary>
    /// Taken for every check-then-change on the two collections, so that queue creation, appending
    /// and removal cannot interleave.
    /// </summary>
    private readonly object _queueLock;

    private static ILogger Logger => LogManager.GetLogger<DynamicChannelDispatcher>();

    public event AsyncEventHandler<DynamicDispatchedPacketEventArgs> OnPacketDispatch;

    public DynamicChannelDispatcher()
    {
      _queuedPackages = new ConcurrentDictionary<int, List<QueuedPackage>>();
      _activatedChannels = new HashSet<int>();
      _queueLock = new object();

      Logger.Debug("DynamicChannelDispatcher created");
    }

    public void RegisterNewChannel(ConnectionHandle connectionHandle, ushort channelId)
    {
      var hash = GetDispatcherHash(connectionHandle, channelId);

      lock (_queueLock)
      {
        if (_queuedPackages.ContainsKey(hash))
        {
          Logger.Error($"Trying to register already registered channel. Connection Handle: {connectionHandle}, ChannelId: {channelId}");
          return;
        }

        var list = new List<QueuedPackage>();
        _queuedPackages[hash] = list;
      }
    }
    public async Task ActivateChannelAsync(ConnectionHandle connectionHandle, ushort channelId, CancellationToken cancellationToken)
    {
      var hash = GetDispatcherHash(connectionHandle, channelId);

      List<QueuedPackage> packets = null;

      lock (_queueLock)
      {
        // Marked active first, so that credit packets arriving from now on do not start a new
        // queue once this one is removed.
        _activatedChannels.Add(hash);
      }

      // Each pass takes a snapshot of the queue and clears it under the lock, then dispatches
      // outside it; packets queued meanwhile are picked up by the next pass, keeping arrival
      // order. The queue is removed only when a pass finds it empty, after which TryAddPacketAsync
      // dispatches directly. An unregistered pair just exits on the first pass.
      while (true)
      {
        lock (_queueLock)
        {
          if (!_queuedPackages.TryGetValue(hash, out var l) || l.Count == 0)
          {
            _queuedPackages.TryRemove(hash, out _);
            break;
          }

          packets = l.ToList();
          l.Clear();
        }

        foreach (var packet in packets)
        {
          await DispatchPacketAsync(packet, cancellationToken).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Discards the queue together with any packets still in it; unlike activation, this does not
    /// mark the channel active.
    /// </summary>
    public void CancelNewChannel(ConnectionHandle connectionHandle, ushort channelId)
    {
      var hash = GetDispatcherHash(connectionHandle, channelId);

      lock (_queueLock)
      {
        if (!_queuedPackages.TryRemove(hash, out _))
        {
          Logger.Error($"Trying to cancel not-registered channel. Connection Handle: {connectionHandle}, ChannelId: {channelId}");
        }
      }

    }

    public async Task DispatchFlowControlCreditsAsync(ConnectionHandle connectionHandle, ushort channelId, byte remoteIdentifier, ushort deltaCredits, CancellationToken cancellationToken)
    {
      var queuedPackage = new QueuedCreditPackage(connectionHandle, channelId, remoteIdentifier, deltaCredits);

      await TryAddPacketAsync(connectionHandle, channelId, queuedPackage, cancellationToken).ConfigureAwait(false);
    }

    public async Task DispatchChannelDataAsync(ConnectionHandle connectionHandle, ushort channelId, long dataPacketSequenceNo, int startIndex, byte[] data, int longestFragment, CancellationToken cancellationToken)
    {
      var queuedDataPacket = new QueuedDataPacket(connectionHandle, channelId, dataPacketSequenceNo, startIndex, data, longestFragment);

      await TryAddPacketAsync(connectionHandle, channelId, queuedDataPacket, cancellationToken).ConfigureAwait(false);
    }

    public bool IsReservedChannel(ConnectionHandle connectionHandle, ushort channelId)
    {
      var hash = GetDispatcherHash(connectionHandle, channelId);

      lock (_queueLock)
      {
        return _queuedPackages.ContainsKey(hash);
      }
    }

    private async Task TryAddPacketAsync(ConnectionHandle connectionHandle, ushort channelId, QueuedPackage packet, CancellationToken cancellationToken)
    {
      var hash = GetDispatcherHash(connectionHandle, channelId);

      lock (_queueLock)
      {
        if (_queuedPackages.TryGetValue(hash, out var list))
        {
          if (Logger.IsTraceEnabled) Logger.Trace($"Queuing packet for channel: {channelId}: {packet}");
          list.Add(packet);
          return;
        }

        // Credits for a channel that has no queue and was never activated start a queue holding
        // this packet, so they wait for ActivateChannelAsync. A later RegisterNewChannel for the
        // pair then finds that queue, logs an error and leaves these credits queued.
        if (packet is QueuedCreditPackage && !_activatedChannels.Contains(hash))
        {
          Logger.Debug($"Received Credit package from unknown, not-acticated channel. Registering channel: {channelId}");
          _queuedPackages[hash] = new List<QueuedPackage> {packet};
          return;
        }
      }

      // Reached when no queue exists and the packet is not held, so it is dispatched immediately
      // and outside the lock.
      await DispatchPacketAsync(packet, cancellationToken).ConfigureAwait(false);
    }

    private async Task DispatchPacketAsync(QueuedPackage packet, CancellationToken cancellationToken)
    {
      // Handlers run one at a time in subscription order, each awaited. An exception is logged and
      // the next handler still runs, and the loop stops after a handler sets Handled. If no
      // handler handles it, the packet is not kept.
      var handler = OnPacketDispatch;
      if (handler != null)
      {
        var handlers = handler.GetInvocationList().Cast<AsyncEventHandler<DynamicDispatchedPacketEventArgs>>().ToList();
        if (handlers.Count > 0)
        {
          var args = new DynamicDispatchedPacketEventArgs(packet);

          foreach (var h in handlers)
          {
            try
            {
              await h(this, args, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
              Logger.Error(ex, "Exception in OnPacketDispatch handler: " + ex.Message);
            }

            if (args.Handled) break;
          }
        }
      }

    }

    /// <summary>
    /// Combines the connection handle's hash and the channel id into one int. The collections are
    /// keyed by this value alone, so pairs yielding the same int share one entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetDispatcherHash(ConnectionHandle connectionHandle, ushort channelId)
    {
      unchecked
      {
        var hashCode = (int)524269;
        hashCode = (hashCode * 397) ^ connectionHandle.GetHashCode();
        hashCode = (hashCode * 397) ^ channelId;

        return hashCode;
      }
    }

    /// <summary>
    /// Removes all dispatch handlers; queued packets are left as they are.
    /// </summary>
    public void Dispose()
    {
      OnPacketDispatch = null;
    }
  }
}
