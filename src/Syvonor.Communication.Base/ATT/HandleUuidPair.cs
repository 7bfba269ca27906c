/*
 * Pairs an attribute handle with a Uuid and compares pairs by both. Uuid equality is left to the
 * Uuid type's own Equals, reached through object.Equals.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.ATT
{
    public class HandleUuidPair
    {
        public AttributeHandle Handle { get; }
        public Uuid Uuid { get; }

        public HandleUuidPair(AttributeHandle handle, Uuid uuid)
        {
            Handle = handle;
            // A null Uuid is refused, so every instance holds one.
            Uuid = uuid ?? throw new ArgumentNullException(nameof(uuid));
        }

        protected bool Equals(HandleUuidPair other)
        {
            if (other is null) return false;
            return Handle == other.Handle &&
                   Equals(Uuid, other.Uuid);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((HandleUuidPair) obj);
        }

        public static bool operator ==(HandleUuidPair left, HandleUuidPair right) => Equals(left, right);

        public static bool operator !=(HandleUuidPair left, HandleUuidPair right) => !Equals(left, right);

        /// <summary>
        /// Handle hash × 397 XOR Uuid hash; equal pairs hash alike only as far as Uuid's
        /// GetHashCode agrees with its Equals.
        /// </summary>
        public override int GetHashCode() => Handle.GetHashCode() * 397 ^ (Uuid != null ? Uuid.GetHashCode() : 0);

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Handle: {Handle}, UUID: {Uuid}";
    }
}
