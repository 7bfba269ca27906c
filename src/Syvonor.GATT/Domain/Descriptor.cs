/*
 * Models a GATT descriptor as an entity identified by its Uuid and handle. It holds a byte value,
 * permissions, a required key size and a link back to its owning characteristic. Equality and
 * hashing use only Uuid and Handle. The value is read and written under one lock that every
 * descriptor shares.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.ATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.GATT.Domain
{
    public class Descriptor : GattEntityBase,
                              IDescriptorEx
    {
        private byte[] _value;
        private ICharacteristic _characteristic;

        #region Loggers

        private static ILogger Logger
        {
            get
            {
                return LogManager.GetLogger<Descriptor>();
            }
        }

        #endregion

        #region Advertised

        public ICharacteristic Characteristic
        {
            get
            {
                return _characteristic;
            }
        }

        /// <summary>
        /// This is an explicit interface member, so the owning characteristic can be attached only
        /// through IDescriptorEx; until that happens Characteristic returns null.
        /// </summary>
        void IDescriptorEx.SetCharacteristic(
            ICharacteristic characteristic)
        {
            _characteristic = characteristic;
        }

        #endregion

        /// <summary>
        /// Handle is left at its default, so descriptors built this way with the same Uuid compare
        /// equal; this constructor also skips the debug log that the other one writes.
        /// </summary>
        public Descriptor(Uuid uuid,
                          AttributePermissions permissions)
            : base(default(AttributeHandle), uuid)
        {
            Permissions = permissions;
        }

        public AttributePermissions Permissions { get; }

        /// <summary>
        /// Permissions keeps its default value when this constructor is used.
        /// </summary>
        public Descriptor(
            AttributeHandle handle,
            Uuid uuid)
            : base(handle, uuid)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Instantiating GATT {0}(Uuid: {1} ({2}))", GetType().Name, TryGetKnownName(), Uuid);
        }

        /// <summary>
        /// The null check is needed because the IDescriptor overload passes in the result of an as
        /// cast.
        /// </summary>
        protected bool Equals(Descriptor other)
        {
            if (ReferenceEquals(other, null))
                return false;

            return Uuid == other.Uuid &&
                   Handle == other.Handle;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so through this overload a subclass instance
            // never equals a plain Descriptor.
            if (obj.GetType() != GetType()) return false;
            return Equals((Descriptor)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplies the handle hash by 397, letting it overflow, and XORs in the Uuid
                // hash, or 0 for a null Uuid; it uses the same two fields as Equals.
                return (Handle.GetHashCode() * 397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Descriptor left,
                                       Descriptor right)
        {
            // Static object.Equals returns true for two nulls and false when only one is null, and
            // otherwise calls the overridden Equals.
            return Equals(left, right);
        }

        public static bool operator !=(Descriptor left,
                                       Descriptor right)
        {
            return !Equals(left, right);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("Uuid: {0} ({1}), Handle: {2}", TryGetKnownName(), Uuid, Handle);
        }

        #region IDescriptor Members

        /// <summary>
        /// The lock is static, so value access is serialised across all descriptor instances, not
        /// just this one.
        /// </summary>
        private static readonly object _valueLock = new object();

        public byte[] GetValue()
        {
            lock (_valueLock)
            {
                // Returns the stored array itself, or null if SetValue has not been called yet.
                return _value;
            }
        }

        public void SetValue(byte[] value)
        {
            lock (_valueLock)
            {
                // A null value is rejected, but an empty array is stored as it is.
                if (value == null)
                    throw new InvalidGattDataException();

                _value = value;
            }
        }

        #endregion

        public int RequiredKeySize { get; set; }

        #region IEquatable<IDescriptor> Members

        public bool Equals(IDescriptor other)
        {
            // Anything that is not a Descriptor, including null, counts as unequal.
            var desc = other as Descriptor;
            return desc != null && Equals(desc);
        }

        #endregion
    }
}
