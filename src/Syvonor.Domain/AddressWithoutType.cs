/*
 * Holds a six-byte address and derives from it a packed 48-bit integer and a two-bit code from the
 * top of the first byte. Both are computed once, in the constructor. The flag properties test that
 * code and the value, equality and hashing use the bytes, and ordering uses the packed value.
 * Because the first byte lands in the highest bits, that ordering matches byte-by-byte order.
 * Parse and TryParse convert hex text through AddressUtils before the constructor's length check,
 * and the formatted string is built on first request and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Syvonor.Domain
{
    public class AddressWithoutType : IComparable<AddressWithoutType>, IComparable
    {
        #region Constructor(s)

        /// <summary>
        /// Copies the input first, so later changes to the caller's collection can't reach this
        /// instance; any length other than six throws ArgumentException.
        /// </summary>
        public AddressWithoutType(IEnumerable<byte> address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            Address = address.ToArray();
            
            if (Address.Length != 6)
            {
                throw new ArgumentException("Address must be exactly 6 bytes long", "address");
            }

            long addr = 0;

            // Packs bytes big-endian: 01-02-03-04-05-06 becomes 0x010203040506, so the value fits
            // in 48 bits and is never negative.
            for (int i = 0; i < 6; i++)
            {
                addr = (addr << 8 | Address[i]);
            }

            _addrValue = addr;
            // Keeps bits 7 and 6 of the first byte as a number 0 to 3: a first byte of 0xC1 gives
            // 3, and 0x41 gives 1.
            _addrBits = (byte)(Address[0] >> 6);
        }

        /// <summary>
        /// Skips the length check and repacking, because an Address already passed both in its own
        /// base constructor.
        /// </summary>
        public AddressWithoutType(Address address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            Address = address.ToByteArray();
            _addrValue = address.AddressValue;
            _addrBits = (byte)(Address[0] >> 6);
        }

        #endregion

        #region Private / Protected field(s)

        /// <summary>
        /// Cache for AddressBytesAsString; it stays null until the first call.
        /// </summary>
        private string _addressAsString;
        
        private readonly long _addrValue;
        private readonly byte _addrBits;

        /// <summary>
        /// Subclasses read this array directly, while ToByteArray hands out copies.
        /// </summary>
        protected readonly byte[] Address;

        #endregion

        #region Public static method(s)

        public static AddressWithoutType Parse(string address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            var addr = AddressUtils.HexStringToByteArray(address);

            if (addr == null)
            {
                throw new ArgumentException("Not a valid address");
            }

            return new AddressWithoutType(addr);
        }

        /// <summary>
        /// Swallows every exception from conversion and construction, including a wrong length, and
        /// returns null; only a null string throws.
        /// </summary>
        public static AddressWithoutType TryParse(string address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            try
            {
                var addr = AddressUtils.HexStringToByteArray(address);

                if (addr != null)
                {
                    return new AddressWithoutType(addr);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        [DebuggerStepThrough]
        public static bool IsValidAddress(byte[] address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            return AddressUtils.IsValidAddress(address);
        }

        #endregion

        #region Public method(s)

        [DebuggerStepThrough]
        public bool IsValidAddress()
        {
            return AddressUtils.IsValidAddress(Address);
        }

        public long AddressValue
        {
            [DebuggerStepThrough]
            get { return _addrValue; }
        }

        /// <summary>
        /// Indexes the six bytes directly; an index outside 0 to 5 throws IndexOutOfRangeException.
        /// </summary>
        public byte this[int index]
        {
            [DebuggerStepThrough]
            get { return Address[index]; }
        }
        
        [DebuggerStepThrough]
        public byte[] ToByteArray()
        {
            return Address.ToArray();
        }

        /// <summary>
        /// BitConverter gives uppercase hex pairs joined by hyphens, such as 0A-1B-2C-3D-4E-5F; the
        /// string is built on the first call and reused after that.
        /// </summary>
        [DebuggerStepThrough]
        public string AddressBytesAsString()
        {
            return _addressAsString ?? (_addressAsString = BitConverter.ToString(Address));
        }

        /// <summary>
        /// Requires the two-bit code to be 3 (first byte starting 11) and the value to differ from
        /// two fixed constants; the Address subclass adds a check on its type.
        /// </summary>
        public bool IsStaticRandomAddress
        {
            [DebuggerStepThrough]
            get { return _addrBits == 3 && _addrValue != 0x300000000000L && !(_addrValue == 0x3FFFFFFFFFFFL); }
        }

        /// <summary>
        /// Same pattern as above, with a code of 0 and its own pair of excluded constants; the
        /// resolvable test below uses a code of 1.
        /// </summary>
        public bool IsNonResolvablePrivateAddress
        {
            [DebuggerStepThrough]
            get { return _addrBits == 0 && _addrValue != 0x000000000000L && !(_addrValue == 0x0FFFFFFFFFFFL); }
        }

        public bool IsResolvablePrivateAddress
        {
            [DebuggerStepThrough]
            get { return _addrBits == 1 && _addrValue != 0x200000000000L && !(_addrValue == 0x2FFFFFFFFFFFL); }
        }

        /// <summary>
        /// These four tests read bit 1 of the code (bit 7 of the first byte) for local versus
        /// global, and bit 0 (bit 6) for multicast versus unicast. Each pair is an exact
        /// complement.
        /// </summary>
        public bool IsLocalAddress
        {
            [DebuggerStepThrough]
            get { return ((_addrBits & 2) == 2); }
        }

        public bool IsGlobalAddress
        {
            [DebuggerStepThrough]
            get { return ((_addrBits & 2) == 0); }
        }

        public bool IsUnicastAddress
        {
            [DebuggerStepThrough]
            get { return ((_addrBits & 1) == 0); }
        }

        public bool IsMulticastAddress
        {
            [DebuggerStepThrough]
            get { return ((_addrBits & 1) == 1); }
        }

        /// <summary>
        /// Returns the first three bytes only when IsGlobalAddress holds and null otherwise, which
        /// is why Dump checks the flag first.
        /// </summary>
        public byte[] OUI
        {
            [DebuggerStepThrough]
            get { return IsGlobalAddress ? Address.Take(3).ToArray() : null; }
        }

        /// <summary>
        /// Lets an instance stand where a string is expected, giving the hyphenated form; a null
        /// instance converts to null instead of throwing.
        /// </summary>
        public static implicit operator string(AddressWithoutType address)
        {
            if (address == null)
            {
                return null;
            }

            return address.AddressBytesAsString();
        }

        /// <summary>
        /// Compares the six bytes in order; the packed value and code follow from the bytes, so
        /// they need no separate check.
        /// </summary>
        protected bool Equals(AddressWithoutType other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return Address.SequenceEqual(other.Address);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact runtime type must match, so a base instance and an Address with the same
            // bytes are unequal in either direction.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((AddressWithoutType) obj);
        }

        public static bool operator ==(AddressWithoutType left, AddressWithoutType right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(AddressWithoutType left, AddressWithoutType right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Folds each byte as hash*397 ^ b over the same bytes Equals compares, so equal instances
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 0;

            foreach (byte b in Address)
            {
                hashCode = (hashCode*397) ^ b;
            }

            return hashCode;
        }

        #region IComparable<AddressWithoutType> Members

        /// <summary>
        /// Orders by the packed value; because the first byte is most significant, this matches
        /// comparing bytes left to right.
        /// </summary>
        public int CompareTo(AddressWithoutType other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            long b = this.AddressValue;
            long o = other.AddressValue;

            return b.CompareTo(o);
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// A null obj passes the type check and then throws ArgumentNullException from the typed
        /// overload.
        /// </summary>
        public int CompareTo(object obj)
        {
            var addressWithoutType = obj as AddressWithoutType;

            if (obj != null && addressWithoutType == null)
            {
                throw new ArgumentException("Object must be of type AddressWithoutType");
            }

            return CompareTo(addressWithoutType);
        }

        #endregion

        /// <summary>
        /// Builds a multi-line listing of the bytes, the packed value and two-bit code in hex, and
        /// each flag; OUI shows N/A for non-global addresses rather than formatting the null that
        /// OUI returns.
        /// </summary>
        public string Dump()
        {
            var sb = new StringBuilder();

            sb.AppendFormat("Address : {0}{1}", AddressBytesAsString(), Environment.NewLine);
            sb.AppendFormat("Value   : 0x{0:X}{1}", AddressValue, Environment.NewLine);
            sb.AppendFormat("Bits    : 0x{0:X}{1}", _addrBits, Environment.NewLine);

            var oui = IsGlobalAddress ? BitConverter.ToString(OUI) : "N/A";

            sb.AppendFormat("OUI     : {0}{1}", oui, Environment.NewLine);
            sb.AppendFormat("IsValidAddress        : {0}{1}", IsValidAddress(), Environment.NewLine);
            sb.AppendFormat("IsStaticRandomAddress : {0}{1}", IsStaticRandomAddress, Environment.NewLine);
            sb.AppendFormat("IsLocalAddress        : {0}{1}", IsLocalAddress, Environment.NewLine);
            sb.AppendFormat("IsGlobalAddress       : {0}{1}", IsGlobalAddress, Environment.NewLine);
            sb.AppendFormat("IsUnicastAddress      : {0}{1}", IsUnicastAddress, Environment.NewLine);
            sb.AppendFormat("IsMulticastAddress    : {0}{1}", IsMulticastAddress, Environment.NewLine);

            return sb.ToString();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return "Address: " + AddressBytesAsString();
        }

        #endregion
    }
}
