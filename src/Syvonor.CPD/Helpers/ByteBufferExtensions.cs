/*
 * Writes an Address as one type byte followed by the address bytes; ReadAddress reads one type
 * byte and then always six address bytes.
 */
using Syvonor.Core;
using Syvonor.Domain;

namespace Syvonor.CPD.Helpers
{
    public static class ByteBufferExtensions
    {
        public static ByteBuffer AddAddress(this ByteBuffer bb, Address value)
        {
            bb.AddBytes(new[] { (byte)value.AddressType });
            bb.AddBytes(value.ToByteArray());
            return bb;
        }

        public static Address ReadAddress(this ByteBuffer bb)
        {
            return new Address((AddressType)bb.ReadByte(), (byte[])bb.ReadBytes(6));
        }
    }
}
