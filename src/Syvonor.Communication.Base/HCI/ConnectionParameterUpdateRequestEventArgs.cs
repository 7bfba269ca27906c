/*
 * Carries the six values of an HCI connection parameter update request to event handlers, plus a
 * settable Cancel flag. The constructor fills the six values. Equality, hashing and ToString use
 * only those six values, so two instances that differ only in Cancel compare equal and hash alike.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI
{
    [ExcludeFromCodeCoverage]
    public class ConnectionParameterUpdateRequestEventArgs : EventArgs
    {
        #region Properties
        public ushort ConnIntervalMin { get; set; }
        public ushort ConnIntervalMax { get; set; }
        public ushort ConnLatency { get; set; }
        public ushort SupervisionTimeout { get; set; }
        public ushort MinCeLength { get; set; }
        public ushort MaxCeLength { get; set; }

        /// <summary>
        /// The constructor does not set this, so it starts false, and it takes no part in Equals,
        /// GetHashCode or ToString.
        /// </summary>
        public bool Cancel { get; set; }
        #endregion

        #region Constructor(s)
        public ConnectionParameterUpdateRequestEventArgs(ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
        {
            ConnIntervalMin = connIntervalMin;
            ConnIntervalMax = connIntervalMax;

            ConnLatency = connLatency;
            SupervisionTimeout = supervisionTimeout;

            MinCeLength = minCeLength;
            MaxCeLength = maxCeLength;
        }
        #endregion

        #region Equality & Comparison

        /// <summary>
        /// Compares the six parameters one by one and leaves out Cancel.
        /// </summary>
        protected bool Equals(ConnectionParameterUpdateRequestEventArgs other)
        {
            if (other == null)
                return false;

            return ConnIntervalMin == other.ConnIntervalMin 
                && ConnIntervalMax == other.ConnIntervalMax 
                && ConnLatency == other.ConnLatency 
                && SupervisionTimeout.Equals(other.SupervisionTimeout) 
                && MinCeLength == other.MinCeLength 
                && MaxCeLength == other.MaxCeLength;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires an exact runtime type match, so an instance of a derived type never equals
            // a base instance, even with identical values.
            if (obj.GetType() != GetType())
                return false;

            return Equals((ConnectionParameterUpdateRequestEventArgs)obj);
        }

        public override int GetHashCode()
        {
            // UInt16.GetHashCode returns the value itself, so ConnIntervalMin 6 and
            // ConnIntervalMax 0 give 6*397 ^ 0 = 2382. Later steps can overflow int and wrap in
            // the default unchecked context.
            var hashCode = ConnIntervalMin.GetHashCode();
            hashCode = (hashCode * 397) ^ ConnIntervalMax.GetHashCode();
            hashCode = (hashCode * 397) ^ ConnLatency.GetHashCode();
            hashCode = (hashCode * 397) ^ SupervisionTimeout.GetHashCode();
            hashCode = (hashCode * 397) ^ MinCeLength.GetHashCode();
            hashCode = (hashCode * 397) ^ MaxCeLength.GetHashCode();

            return hashCode;
        }

        public static bool operator ==(ConnectionParameterUpdateRequestEventArgs left, ConnectionParameterUpdateRequestEventArgs right)
        {
            // object.Equals(left, right) gives true for two nulls and false when only one is null.
            // Otherwise it calls the Equals override above.
            return Equals(left, right);
        }

        public static bool operator !=(ConnectionParameterUpdateRequestEventArgs left, ConnectionParameterUpdateRequestEventArgs right)
        {
            return !Equals(left, right);
        }

        #endregion

        public override string ToString()
        {
            // The interpolation only fills in the nameof parts, and the doubled braces leave {0}
            // to {5} for string.Format to fill.
            return string.Format($"{nameof(ConnIntervalMin)}: {{0}}, {nameof(ConnIntervalMax)}: {{1}}, {nameof(ConnLatency)}: {{2}}, {nameof(SupervisionTimeout)}: {{3}}, {nameof(MinCeLength)}: {{4}}, {nameof(MaxCeLength)}: {{5}}", ConnIntervalMin, ConnIntervalMax, ConnLatency, SupervisionTimeout, MinCeLength, MaxCeLength);
        }
    }
}
