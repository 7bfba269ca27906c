/*
 * Decodes the advertising Flags field from its first raw byte into DataTypeFlags, or builds a
 * one-byte field from given flags. The boolean properties test members of Flags, GetFlagsAsString
 * turns the set ones into readable text, and ToString returns that text. Equality and hashing look
 * only at Flags. Instances whose raw bytes differ after the first byte therefore still compare
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Domain.DataTypes
{
    public class FlagsDataType : BaseDataType
    {
        /// <summary>
        /// Each of these properties is true only when every bit of its member is set in Flags.
        /// </summary>
        public bool LELimitedDiscoverableMode => (Flags & DataTypeFlags.LELimitedDiscoverableMode) == DataTypeFlags.LELimitedDiscoverableMode;

        public bool LEGeneralDiscoverableMode => (Flags & DataTypeFlags.LEGeneralDiscoverableMode) == DataTypeFlags.LEGeneralDiscoverableMode;

        public bool BREDRNotSupported => (Flags & DataTypeFlags.BREDRNotSupported) == DataTypeFlags.BREDRNotSupported;

        public bool SimultaneousLEandBREDRController => (Flags & DataTypeFlags.SimultaneousLEandBREDRController) == DataTypeFlags.SimultaneousLEandBREDRController;

        public bool SimultaneousLEandBREDRHost => (Flags & DataTypeFlags.SimultaneousLEandBREDRHost) == DataTypeFlags.SimultaneousLEandBREDRHost;

        public DataTypeFlags Flags { get; }

        public FlagsDataType(byte[] data)
            : base(DataFieldType.Flags, data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Empty data leaves Flags at zero, so every property is false and GetFlagsAsString
            // returns an empty string. Bytes after the first are ignored.
            if (data.Length != 0) Flags = (DataTypeFlags) data[0];
        }

        public FlagsDataType(DataTypeFlags dataTypeFlags)
            : base(DataFieldType.Flags)
        {
            Flags = dataTypeFlags;
            // Cast to a single byte, so any flag bits above the low eight are dropped from
            // RawData.
            RawData = new[] {(byte) Flags};
        }

        public string GetFlagsAsString()
        {
            var list = new List<string>();

            if (LELimitedDiscoverableMode)
            {
                list.Add("LE Limited Discoverable Mode");
            }

            if (LEGeneralDiscoverableMode)
            {
                list.Add("LE General Discoverable Mode");
            }

            if (BREDRNotSupported)
            {
                list.Add("BR/EDR Not Supported");
            }

            if (SimultaneousLEandBREDRController)
            {
                list.Add("Simultaneous LE and BR/EDR (Controller)");
            }

            if (SimultaneousLEandBREDRHost)
            {
                list.Add("Simultaneous LE and BR/EDR (Host)");
            }

            // Names come out in a fixed order: General Discoverable plus BR/EDR Not Supported
            // gives "LE General Discoverable Mode, BR/EDR Not Supported".
            return string.Join(", ", list);
        }

        protected bool Equals(FlagsDataType other)
        {
            if (other == null)
                return false;

            return Flags == other.Flags;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((FlagsDataType) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the base hash with the flag value. Unchecked lets the multiply wrap
                // instead of throwing.
                return (base.GetHashCode() * 397) ^ (int) Flags;
            }
        }

        public static bool operator ==(FlagsDataType left, FlagsDataType right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FlagsDataType left, FlagsDataType right)
        {
            return !Equals(left, right);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return GetFlagsAsString();
        }
    }
}
