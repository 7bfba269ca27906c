/*
 * Pairs a six-byte address with an AddressType and derives category flags from both. The base
 * class supplies the raw bytes, the packed 48-bit value and the bit-pattern tests, and each flag
 * here narrows a base test by the type. Parse and TryParse turn hex text into bytes through
 * AddressUtils, then pass through the constructor, whose base checks the length. Equality looks
 * only at the public and random flags plus the bytes, while ordering packs the exact type into the
 * low bits of the value. So two instances can be equal yet still order apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Syvonor.Domain
{
    [DebuggerTypeProxy(typeof(AddressDebugView))]
    public class Address : AddressWithoutType, IComparable, IComparable<Address>, ISerializable
    {
        /// <summary>
        /// Shows only the type and the hyphenated byte string in the debugger, in place of the
        /// object's own members.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal class AddressDebugView
        {
            private readonly Address _address;

            public AddressDebugView(Address address)
            {
                _address = address;
            }

            public AddressType Type
            {
                get { return _address.AddressType; }
            }

            public string Address
            {
                get { return _address.AddressBytesAsString(); }
            }
        }

        #region Constructor(s)

        /// <summary>
        /// The base constructor copies the bytes and throws ArgumentNullException or
        /// ArgumentException before the type is stored, so bad input never yields an instance.
        /// </summary>
        public Address(AddressType addressType, IEnumerable<byte> address)
        : base(address)
        {
            AddressType = addressType;
        }

        #endregion

        #region Public static method(s)

        /// <summary>
        /// Produces an independent copy: ToByteArray returns a fresh array, so the new instance
        /// shares no storage with the source.
        /// </summary>
        public static Address FromAddress(Address address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            return new Address(address.AddressType, address.ToByteArray());
        }

        /// <summary>
        /// Keeps the bytes but swaps the type, so type-dependent flags such as
        /// IsResolvablePrivateAddress follow the new type.
        /// </summary>
        public static Address FromAddress(Address address, AddressType newAddressType)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            return new Address(newAddressType, address.ToByteArray());
        }

        public static Address FromAddress(AddressWithoutType address, AddressType newAddressType)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            return new Address(newAddressType, address.ToByteArray());
        }

        public static Address Parse(string address, AddressType addressType)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // Length isn't checked here; a result other than six bytes fails in the base
            // constructor with ArgumentException.
            var addr = AddressUtils.HexStringToByteArray(address);

            if (addr == null)
            {
                throw new ArgumentException("Not a valid hexadecimal string");
            }

            return new Address(addressType, addr);
        }

        /// <summary>
        /// Returns null instead of throwing for a failed conversion or a wrong length, because
        /// every exception from conversion and construction is swallowed; only a null string still
        /// throws.
        /// </summary>
        public static Address TryParse(string address, AddressType addressType)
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
                    return new Address(addressType, addr);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion

        #region Public properties

        public AddressType AddressType { get; }
        
        public bool IsPublicAddress
        {
            [DebuggerStepThrough]
            get { return (AddressType == AddressType.PublicDeviceAddress || AddressType == AddressType.PublicIdentityAddress); }
        }

        /// <summary>
        /// True only for RandomDeviceAddress whose first byte starts with bits 00 or 01, through
        /// the two private-address checks below.
        /// </summary>
        public bool IsPrivateAddress
        {
            [DebuggerStepThrough]
            get { return AddressType == AddressType.RandomDeviceAddress && (IsNonResolvablePrivateAddress || IsResolvablePrivateAddress); }
        }

        public bool IsRandomAddress
        {
            [DebuggerStepThrough]
            get { return AddressType == AddressType.RandomDeviceAddress || AddressType == AddressType.RandomIdentityAddress; }
        }

        /// <summary>
        /// Hides the base property rather than overriding it, so code holding this object as
        /// AddressWithoutType gets the base test, which ignores the type.
        /// </summary>
        public bool IsStaticRandomAddress
        {
            [DebuggerStepThrough]
            get { return (AddressType == AddressType.RandomDeviceAddress || AddressType == AddressType.RandomIdentityAddress) && base.IsStaticRandomAddress; }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads IsPublicAddress || (IsRandomAddress
        /// &amp;&amp; IsStaticRandomAddress).
        /// </summary>
        public bool IsPublicOrStaticRandomAddress
        {
            [DebuggerStepThrough]
            get { return IsPublicAddress || IsRandomAddress && IsStaticRandomAddress; }
        }

        public bool IsResolvablePrivateAddress
        {
            [DebuggerStepThrough]
            get { return AddressType == AddressType.RandomDeviceAddress && base.IsResolvablePrivateAddress; }
        }

        public bool IsNonResolvablePrivateAddress
        {
            [DebuggerStepThrough]
            get { return AddressType == AddressType.RandomDeviceAddress && base.IsNonResolvablePrivateAddress; }
        }

        public bool IsResolved
        {
            [DebuggerStepThrough]
            get { return AddressType == AddressType.PublicIdentityAddress || AddressType == AddressType.RandomIdentityAddress; }
        }
        
        #endregion

        #region Public method(s)

        /// <summary>
        /// Compares category flags, not the exact type: a PublicDeviceAddress and a
        /// PublicIdentityAddress with the same bytes are equal, since both give IsPublicAddress
        /// true and IsRandomAddress false.
        /// </summary>
        protected bool Equals(Address other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            return IsPublicAddress == other.IsPublicAddress && IsRandomAddress == other.IsRandomAddress && base.Equals(other);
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

            // Requires the exact runtime type, so an Address never equals an AddressWithoutType
            // holding the same bytes.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Address) obj);
        }

        /// <summary>
        /// Static Object.Equals handles a null on either side, then calls the virtual Equals above.
        /// </summary>
        public static bool operator ==(Address left, Address right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Address left, Address right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Mixes in the same two flags Equals uses, so equal instances hash alike; * binds before
        /// ^.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() * 397 ^ (IsPublicAddress ? 1 : 0) ^ (IsRandomAddress ? 2 : 0);
        }

        #region IComparable<Address> Members

        public int CompareTo(Address other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Value contains just 48 bits, bit shift by 2 to make room for the type of address.
            var b = this.AddressValue << 2 | (byte) this.AddressType;
            // Shift binds before |, so each key is (value << 2) | typeByte: a value of 0x10 with
            // type byte 1 gives 0x41. For type bytes below 4, this orders first by address value,
            // then by type.
            var o = other.AddressValue << 2 | (byte) other.AddressType;

            return b.CompareTo(o);
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// A null obj passes the type check and reaches CompareTo(Address), which throws
        /// ArgumentNullException; any other non-Address throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            var address = obj as Address;

            if (obj != null && address == null)
            {
                throw new ArgumentException("Object must be of type Address");
            }

            return CompareTo(address);
        }

        #endregion

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Stores the type as its byte value and the raw array from the base field under the
            // keys AddrType and Addr.
            info.AddValue("AddrType", (byte) AddressType);
            info.AddValue("Addr", Address);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return String.Format("Address: {0} ({1})", AddressBytesAsString(), AddressType);
        }

        #endregion
    }
}
