/*
 * Pairs a found attribute handle with a group-end handle and compares pairs by both handles.
 * Hashing and equality use the same two fields, so pairs that are equal always hash alike.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT
{
    public class HandleHandlePair
    {
        public AttributeHandle FoundAttributeHandle { get; }

        public AttributeHandle GroupEndHandle { get; }


        public HandleHandlePair(AttributeHandle foundAttributeHandle, AttributeHandle groupEndHandle)
        {
            FoundAttributeHandle = foundAttributeHandle;
            GroupEndHandle = groupEndHandle;
        }

        protected bool Equals(HandleHandlePair other)
        {
            if (other is null) return false;
            // Both handles must match; order matters, so swapping the two values gives an unequal
            // pair.
            return FoundAttributeHandle == other.FoundAttributeHandle &&
                   GroupEndHandle == other.GroupEndHandle;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check keeps equality symmetric between this class and any subclass.
            if (obj.GetType() != GetType()) return false;
            return Equals((HandleHandlePair) obj);
        }

        public static bool operator ==(HandleHandlePair left, HandleHandlePair right) => Equals(left, right);

        public static bool operator !=(HandleHandlePair left, HandleHandlePair right) => !Equals(left, right);

        /// <summary>
        /// Multiplication binds tighter than XOR, so this is (found hash × 397) XOR group-end hash,
        /// which keeps swapped handles from always colliding.
        /// </summary>
        public override int GetHashCode() => FoundAttributeHandle.GetHashCode() * 397 ^ GroupEndHandle.GetHashCode();

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"FoundAttributeHandle: {FoundAttributeHandle}, GroupEndHandle: {GroupEndHandle}";
    }
}
