/*
 * Holds queued prepared writes per connection and per attribute handle. DictionaryPrepWriteDb maps
 * a connection to a PrepareWriteDb, which maps a handle to a PrepareWriteContext. That context's
 * queue keeps each offset and data chunk in arrival order.
 */
using System;
using System.Collections.Generic;
using Syvonor.Core.Domain;

namespace Syvonor.GATT.Server
{
    public class DictionaryPrepWriteDb : Dictionary<ConnectionHandle, PrepareWriteDb>
    {

        public PrepareWriteDb GetValueOrDefault(ConnectionHandle handle)
        {
            // On a miss a new empty entry is created and stored, so the lookup never returns null
            // and later calls get the same instance.
            if (!TryGetValue(handle, out PrepareWriteDb result))
            {
                var res = new PrepareWriteDb();
                Add(handle, res);
                return res;
            }

            return result;
        }
    }

    public class PrepareWriteDb : Dictionary<ushort, PrepareWriteContext>
    {
        public PrepareWriteContext GetValueOrDefault(ushort handle)
        {
            // Same create-on-miss behaviour, keyed by attribute handle within one connection.
            if (!TryGetValue(handle, out PrepareWriteContext result))
            {
                var res = new PrepareWriteContext();
                Add(handle, res);
                return res;
            }

            return result;
        }

    }
    public class PrepareWriteContext
    {
        public class Entry
        {
            public byte[] Buffer;
            public ushort Offset;
            public Entry(ushort offset, byte[] data)
            {
                Offset = offset;
                Buffer = data;
            }
        }

        public Queue<Entry> Entries;
        public PrepareWriteContext()
        {
            Entries = new Queue<Entry>();
        }
    }
}
