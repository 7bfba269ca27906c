/*
 * Holds an attribute handle, an end-group handle and a raw value byte array as one
 * immutable-reference value, with value equality across all three parts. Equality and hashing read
 * the array's contents, not its reference, so two instances built from separate but identical
 * arrays compare equal and hash alike.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    public class AttributeData
    {
        public AttributeHandle AttributeHandle { get; }
        public AttributeHandle EndGroupHandle { get; }
        public byte[] Value { get; }

        public AttributeData(AttributeHandle attributeHandle, AttributeHandle endGroupHandle, byte[] value)
        {
            AttributeHandle = attributeHandle;
            EndGroupHandle = endGroupHandle;
            // A null value is rejected here, which lets Equals, GetHashCode and GetValueAsString
            // use Value without null checks.
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        protected bool Equals(AttributeData other)
        {
            if (other is null) return false;
            // SequenceEqual compares the bytes in order, so arrays of different length or order
            // are unequal.
            return AttributeHandle == other.AttributeHandle &&
                   EndGroupHandle == other.EndGroupHandle &&
                   Value.SequenceEqual(other.Value);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match: a derived class never equals a base instance, keeping equality
            // symmetric.
            if (obj.GetType() != GetType()) return false;
            return Equals((AttributeData) obj);
        }

        /// <summary>
        /// Resolves to static object.Equals, which handles null and same-reference cases before
        /// calling the override.
        /// </summary>
        public static bool operator ==(AttributeData left, AttributeData right) => Equals(left, right);

        public static bool operator !=(AttributeData left, AttributeData right) => !Equals(left, right);

        public override int GetHashCode()
        {
            // Each step multiplies by 397 and XORs the next part, so every byte affects the hash
            // and cost grows with Value's length.
            var hashCode = AttributeHandle.GetHashCode();
            hashCode = hashCode * 397 ^ EndGroupHandle.GetHashCode();
            foreach (var b in Value)
            {
                hashCode = hashCode * 397 ^ b;
            }

            return hashCode;
        }

        public string GetValueAsString() => Value.ToHexString(false);

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Attribute Handle: {AttributeHandle}, End Group Handle: {EndGroupHandle}, Value: [{GetValueAsString()}]";
    }
}
