/*
 * Matches outgoing L2CAP signalling commands with their responses. A sender registers a waiter
 * through GetWaiterForCommand, keyed by connection handle, identifier and opcode. The receive side
 * calls FindSignalCommand with the same three values to remove that waiter and hand it the
 * response. A single lock guards the dictionary, and waiters are signalled or disposed only after
 * the lock is released.
 */
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public sealed class L2CapSignallingResponseQueue : IL2CapSignallingResponseQueue
    {
        private readonly Dictionary<int, L2CapSignallingWaiterBase> _waiterList;
        private readonly object _waiterLock;

        public L2CapSignallingResponseQueue()
        {
            _waiterList = new Dictionary<int, L2CapSignallingWaiterBase>();
            _waiterLock = new object();
        }

        public L2CapSignallingWaiter<T> GetWaiterForCommand<T>(ConnectionHandle connectionHandle, byte identifier, L2CapSignallingOpcode opcode) where T : L2CapSignallingResponseBase
        {
            var key = EncodeKey(connectionHandle, identifier, opcode);

            var waiter = new L2CapSignallingWaiter<T>();
            lock (_waiterLock)
            {
                // Registering the same key again replaces the earlier waiter, which can then no
                // longer be signalled through this queue.
                _waiterList[key] = waiter;
            }
            return waiter;
        }

        public bool FindSignalCommand(ConnectionHandle connectionHandle, byte identifier, L2CapSignallingOpcode opcode, L2CapSignallingResponseBase response)
        {
            var key = EncodeKey(connectionHandle, identifier, opcode);
            L2CapSignallingWaiterBase waiter;

            lock (_waiterLock)
            {
                // Returns false when nobody waits for the response, including a second response
                // with the same key, because the first one removed the waiter.
                if (!_waiterList.TryGetValue(key, out waiter))
                {
                    return false;
                }
                _waiterList.Remove(key);
            }
            waiter.Signal(response);
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int EncodeKey(ConnectionHandle connectionHandle, byte identifier, L2CapSignallingOpcode opcode)
        {
            // Packs the handle, identifier and opcode byte into one int. For example, handle 64,
            // identifier 3 and opcode byte 5 give 64·65536 + 3·256 + 5 = 4195077.
            return ((connectionHandle.Value << 16) | (identifier << 8) | (byte)opcode);
        }

        public void Dispose()
        {
            List<L2CapSignallingWaiterBase> list;

            lock (_waiterLock)
            {
                // The waiters are copied and cleared under the lock, then disposed outside it.
                list = _waiterList.Values.ToList();
                _waiterList.Clear();
            }

            foreach (var disposable in list)
            {
                disposable.Dispose();
            }
        }
    }
}
