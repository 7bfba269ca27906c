using System;
using System.Collections.Generic;
using System.Linq;
using Syvonor.ATT.Exceptions;
using Syvonor.Domain;

namespace Syvonor.ATT
{
    /// <summary>
    /// Helpers shared by the packet builders and parsers.
    /// </summary>
    public static class AttHelpers
    {
        /// <summary>Converts to uuid to bytes converting to little endian if needed.</summary>
        /// <remarks>In ATT 128 bit UUIDs are transferred in little endian (LSByte first).</remarks>
        public static byte[] UUidToByteArrayForTransport(this Uuid uuid)
        {
            if( uuid == null )
            {
                throw new ArgumentNullException( nameof( uuid ) );
            }

            byte[] result = uuid.ToByteArray();
            // A 128-bit UUID goes on the wire byte-reversed, least significant byte first. Shorter
            // UUIDs are passed on in ToByteArray order.
            if( uuid.Is128Bit )
            {
                return result.Reverse().ToArray();
            }

            // Returns a copy, so callers can change the result without touching the UUID.
            return result.ToArray();
        }

        /// <summary>
        /// Parses fixed-size records from index to the end of data. When createElement returns
        /// null, that record is skipped, but the index still advances by recordSize.
        /// </summary>
        public static List<T> GenericParseList<T>(int index, int recordSize, byte[] data, Func<byte[], int, T> createElement)
        {
            var result = new List<T>();
            // Check that we have a validate size array, ie a multiple of recordSize 
            int remainder = data.Length - index;

            while (remainder >= recordSize)
            {
                T element = createElement(data, index);
                if (element != null)
                {
                    result.Add(element);
                }

                index += recordSize;
                remainder -= recordSize;
            }

            // Trailing bytes are rejected. For example, 10 bytes with recordSize 4 parse two
            // records, leave a remainder of 2, and throw.
            if (remainder != 0)
            {
                throw new AttException("Invalid packet size");
            }

            return result;
        }
    }
}
