/*
 * Wraps the 16-byte result of DictionaryGattDb.CalculateDatabaseHash and prints it as hex,
 * rejecting null or any other length at construction.
 */
using System;
using Syvonor.Core;

namespace Syvonor.GATT.Server
{
    /// <summary>
    /// GATT “Database Change Awareness” feature
    /// https://www.bluetooth.com/specifications/assigned-numbers/service-discovery
    /// </summary>
    public class DatabaseHash
    {
        private byte[] _value;

        public byte[] Value
        {
            get { return _value; }
        }

        public DatabaseHash(byte[] value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.Length != 16) throw new ArgumentException("value");

            // The caller's array is kept, not copied, and Value returns that same array, so later
            // changes to it show through.
            _value = value;
        }

        public override string ToString()
        {
            return "DatabaseHash(" + _value.ToHexString(false) + ")";
        }
    }
}
