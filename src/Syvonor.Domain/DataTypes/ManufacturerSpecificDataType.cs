/*
 * Splits a manufacturer-specific field into a 16-bit company code from the first two bytes, with
 * the remaining bytes as AdditionalData. It can also pack those parts back into RawData. Input
 * shorter than two bytes is rejected. Equality compares the code and the additional bytes in
 * order, and the operators route through it. ToString prints the bytes as hex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.Domain.DataTypes
{
    public class ManufacturerSpecificDataType : BaseDataType
    {
        public ushort CompanyIdentifierCode { get; }
        public IReadOnlyCollection<byte> AdditionalData { get; }
        /// <summary>
        /// Shared for the exact-two-byte case, so no array is allocated when there is no additional
        /// data.
        /// </summary>
        private static readonly byte[] EmptyBuffer = new byte[0];

        public ManufacturerSpecificDataType(byte[] data)
            : base(DataFieldType.ManufacturerSpecificData, data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length < 2)
                throw new DecodeDataTypeException("Incorrect size: {0}", data.Length);

            // BitConverter uses the platform byte order. On a little-endian machine {0x34, 0x12,
            // 0xAA} gives code 0x1234 (4660) and AdditionalData {0xAA}.
            CompanyIdentifierCode = BitConverter.ToUInt16(data, 0);
            AdditionalData = data.Length == 2 ? EmptyBuffer : data.Skip(2).Take(data.Length - 2).ToArray();
        }

        public ManufacturerSpecificDataType(byte companyIdentifierCode, byte[] additionalData)
            : base(DataFieldType.ManufacturerSpecificData)
        {
            if (additionalData == null)
                throw new ArgumentNullException(nameof(additionalData));

            CompanyIdentifierCode = companyIdentifierCode;
            // ToArray copies the array, so later changes to the caller's array do not reach this
            // instance.
            AdditionalData = additionalData.ToArray();
            // RawData comes from StructPack with format "Hb", since the base constructor here
            // received no bytes.
            RawData = StructPack.Pack("Hb", CompanyIdentifierCode, AdditionalData);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();

                hashCode = (hashCode * 397) ^ (Name != null ? CompanyIdentifierCode.GetHashCode() : 0);

                // Folding in each byte in turn makes the hash depend on byte order, matching the
                // ordered SequenceEqual in Equals.
                foreach (var value in AdditionalData)
                {
                    hashCode = hashCode * 31 ^ value;
                }

                return hashCode;
            }
        }

        protected bool Equals(ManufacturerSpecificDataType other)
        {
            if (other == null)
                return false;

            return CompanyIdentifierCode == other.CompanyIdentifierCode && AdditionalData.SequenceEqual(other.AdditionalData);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((ManufacturerSpecificDataType)obj);
        }


        public static bool operator == (ManufacturerSpecificDataType left, ManufacturerSpecificDataType right)
        {
            return Equals(left, right);
        }

        public static bool operator != (ManufacturerSpecificDataType left, ManufacturerSpecificDataType right)
        {
            return !Equals(left, right);
        }
        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            var data = string.Join(" ", AdditionalData.Select(a => a.ToString("X2")));
            // The byte count is appended only for 10 or more bytes, so 12 bytes end as "... (12
            // bytes)]".
            var moreInfo = AdditionalData.Count < 10 ? "" : $" ({AdditionalData.Count} bytes)";
            return $"Company Identifier Code: {CompanyIdentifierCode}, Additional Data: [{data}{moreInfo}]";
        }
    }
}
