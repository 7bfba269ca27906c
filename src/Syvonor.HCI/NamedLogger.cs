/*
 * Serialises work per name: constructing an instance enters a Monitor on a lock object shared by
 * every instance with the same name, and Dispose releases it, so instances belong in a using
 * block. Names are built from the opcode name, with a "CommandStatus_" prefix or a "##"
 * connection-handle suffix. The lock objects stay for the life of the process in a static
 * dictionary guarded by TableLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Syvonor.Core.Domain;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.HCI
{
   internal sealed class NamedLogger : IDisposable
   {
      #region singleton data
      private static readonly Dictionary<string, object> Loggers = new Dictionary<string, object>();

      private static readonly object TableLock = new object();
      #endregion

      private object _currentLock;
      /// <summary>
      /// Blocks until no other thread holds the lock for this name. Monitor is reentrant on the
      /// same thread, and Dispose must run on the entering thread, so an instance cannot be held
      /// across an await.
      /// </summary>
      private NamedLogger(string name)
      {
         if (name == null)
         {
            throw new ArgumentNullException(nameof(name));
         }

         lock (TableLock)
         {
            if (!Loggers.TryGetValue(name, out _currentLock))
            {
               // The first request for a name creates and stores its lock object, and later
               // requests reuse it.
               _currentLock = Loggers[name] = new object();
            }
         }

         Monitor.Enter(_currentLock);
      }

      public static NamedLogger GetCommandStatusLogger(CommandOpcode opcode)
      {
         if (opcode == null)
         {
            throw new ArgumentNullException(nameof(opcode));
         }

         return new NamedLogger("CommandStatus_" + opcode.Name);
      }

      public static NamedLogger GetCommandLogger(CommandOpcode opcode)
      {
         if (opcode == null)
         {
            throw new ArgumentNullException(nameof(opcode));
         }

         return new NamedLogger(opcode.Name);
      }

      public static NamedLogger GetCommandLogger(CommandOpcode opcode, ConnectionHandle connectionHandle)
      {
         if (opcode == null)
         {
            throw new ArgumentNullException(nameof(opcode));
         }

         return new NamedLogger(opcode.Name + "##" + connectionHandle.ToString());
      }

      public void Dispose()
      {
         // Clearing the field makes a second Dispose do nothing.
         if (_currentLock != null)
         {
            Monitor.Exit(_currentLock);
            _currentLock = null;
         }
      }

#pragma warning disable S2743 // Static fields should not be used in generic types
      private static SemaphoreSlim _semaphore = new SemaphoreSlim(0, 1);
#pragma warning restore S2743 // Static fields should not be used in generic types
   }
}
