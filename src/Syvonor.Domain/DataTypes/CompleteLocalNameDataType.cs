/*
 * Wraps a device name built either from raw bytes parsed as a UTF-8 string or from a string
 * encoded back to bytes, and keeps both forms. Both paths trim leading and trailing whitespace.
 * Equality needs a case-insensitive name match and identical raw bytes, and the == and !=
 * operators route through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Syvonor.Core;

namespace Syvonor.Domain.DataTypes
{
    public class CompleteLocalNameDataType : BaseDataType
    {
        public string LocalName { get; }

        public IReadOnlyCollection<byte> Value => RawData;

        public CompleteLocalNameDataType(byte[] data)
            : base(DataFieldType.CompleteLocalName, data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Trim runs after parsing, so whitespace around the parsed text never reaches
            // LocalName.
            LocalName = ParsingHelpers.ParseBtUtf8String(data).Trim();
        }

        public CompleteLocalNameDataType(string localName)
            : base(DataFieldType.CompleteLocalName, Encoding.ASCII.GetBytes(localName))
        {
            if (localName == null)
                throw new ArgumentNullException(nameof(localName));

            LocalName = localName.Trim();
            // Replaces the bytes given to the base constructor, so RawData holds the trimmed
            // name's encoding: "  Hub " yields the bytes of "Hub".
            RawData = ParsingHelpers.ConvertUtf8StringToBytes(LocalName);
        }

        protected bool Equals(CompleteLocalNameDataType other)
        {
            if (other == null)
                return false;

            // The byte comparison keeps "hub" and "HUB" unequal, since their bytes differ, even
            // though the name check alone would pass.
            return string.Equals(LocalName, other.LocalName, StringComparison.OrdinalIgnoreCase) &&
                   Value.SequenceEqual(other.Value);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((CompleteLocalNameDataType)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();

                hashCode = (hashCode * 397) ^ (LocalName != null ? LocalName.GetHashCode() : 0);

                foreach (var value in Value)
                {
                    hashCode = hashCode * 31 ^ value;
                }

                return hashCode;
            }
        }

        public static bool operator ==(CompleteLocalNameDataType left, CompleteLocalNameDataType right)
        {
            // Static object.Equals returns true for two nulls and false if only one is null.
            // Otherwise it calls the overridden Equals.
            return Equals(left, right);
        }

        public static bool operator !=(CompleteLocalNameDataType left, CompleteLocalNameDataType right)
        {
            return !Equals(left, right);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return LocalName;
        }
    }
}
