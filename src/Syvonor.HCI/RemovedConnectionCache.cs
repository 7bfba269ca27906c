/*
 * Remembers connection handles that were recently removed, each stamped with DateTime.Now, for a
 * fixed timeout. IsKnown returns true only while an entry is younger than the timeout. Older
 * entries are not removed by a timer: IsKnown and Count prune them when they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI
{
   public class RemovedConnectionCache : IRemovedConnectionCache
   {
      private readonly Dictionary<ConnectionHandle, DateTime> _removedConnections;
      private readonly object _removedConnectionsLock;
      private readonly TimeSpan _removedConnectionTimeout;

      private static ILogger Logger => LogManager.GetLogger<RemovedConnectionCache>();

      public int Count
      {
         get
         {
            // Pruning first means only entries still within the timeout are counted.
            Prune(_removedConnectionTimeout);
            lock (_removedConnectionsLock)
            {
               return _removedConnections.Count;
            }
         }
      }

      public RemovedConnectionCache(TimeSpan removedConnectionTimeout)
      {
         // Timeouts under 1 ms are rejected, including zero and negative values.
         if (removedConnectionTimeout.TotalMilliseconds < 1)
         {
            throw new ArgumentOutOfRangeException(nameof(removedConnectionTimeout));
         }

         _removedConnectionTimeout = removedConnectionTimeout;
         _removedConnections = new Dictionary<ConnectionHandle, DateTime>();
         _removedConnectionsLock = new object();
      }

      /// <summary>
      /// With a 5 s timeout, an entry added 3 s ago returns true, and one added 6 s ago triggers a
      /// prune and returns false. An entry exactly 5 s old counts as expired both here and in
      /// Prune.
      /// </summary>
      public bool IsKnown(ConnectionHandle connectionHandle)
      {
         lock (_removedConnectionsLock)
         {
            if (!_removedConnections.TryGetValue(connectionHandle, out var removedTime))
            {
               return false;
            }

            if (DateTime.Now - removedTime < _removedConnectionTimeout)
            {
               Logger.Debug("Connection is already in removed-list within timing threshold. Ignoring add. Connection Handle: {0}", connectionHandle);
               return true;
            }
         }

         // At this point, the existing entry is older than the threshold of caring - and so we can tidy it up.
         Prune(_removedConnectionTimeout);
         return false;
      }

      public void AddConnection(ConnectionHandle connectionHandle)
      {
         lock (_removedConnectionsLock)
         {
            // Adding a handle that is already present refreshes its timestamp.
            _removedConnections[connectionHandle] = DateTime.Now;
         }
      }

      public void Clear()
      {
         lock (_removedConnectionsLock)
         {
            _removedConnections.Clear();
         }
      }

      private void Prune(TimeSpan largerThan)
      {
         lock (_removedConnectionsLock)
         {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Matches are copied to a list first, because the dictionary cannot change while it is
            // being enumerated.
            var changeList = _removedConnections.Where(kv => DateTime.Now - kv.Value >= largerThan).ToList();

            foreach (var item in changeList)
            {
               _removedConnections.Remove(item.Key);
            }

            Logger.Debug("PruneRemovedConnections: {0} entries pruned ({1} ms)", changeList.Count, stopwatch.ElapsedMilliseconds);
         }
      }

      [ExcludeFromCodeCoverage]
      public override string ToString()
      {
         return $"Cache size: {_removedConnections.Count}";
      }
   }
}
