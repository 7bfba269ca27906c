/*
 * Pairs an attribute handle with a data byte array and gives the pair value equality. Both Equals
 * and GetHashCode walk the bytes, so equal contents mean equal pairs even when the arrays are
 * different objects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    public class HandleDataPair
    {
        public AttributeHandle Handle { get; }

        public byte[] Data { get; }

        public HandleDataPair(AttributeHandle handle, byte[] value)
        {
            Handle = handle;
            // Rejecting null here means equality, hashing and hex output never meet a null array.
            Data = value ?? throw new ArgumentNullException(nameof(value));
        }

        protected bool Equals(HandleDataPair other)
        {
            if (other is null) return false;
            // Handles must match and the byte sequences must have the same length and order.
            return Handle == other.Handle &&
                   Data.SequenceEqual(other.Data);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so subclass instances never equal this class.
            if (obj.GetType() != GetType()) return false;
            return Equals((HandleDataPair) obj);
        }

        public static bool operator ==(HandleDataPair left, HandleDataPair right) => Equals(left, right);

        public static bool operator !=(HandleDataPair left, HandleDataPair right) => !Equals(left, right);

        public override int GetHashCode()
        {
            // The handle hash is multiplied before the loop; with empty Data the result is just
            // that product.
            var hashCode = Handle.GetHashCode() * 397;
            foreach (var b in Data)
            {
                hashCode = hashCode * 397 ^ b;
            }

            return hashCode;
        }

        public string GetDataAsString() => Data.ToHexString(false);

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Handle: {Handle}, Data: [{GetDataAsString()}]";
    }
}
