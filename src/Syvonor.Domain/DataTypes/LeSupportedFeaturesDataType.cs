using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Domain.DataTypes
{
    /// <summary>https://www.bluetooth.com/specifications/assigned-numbers/generic-access-profile</summary>
    public class LeSupportedFeaturesDataType : BaseDataType
    {
        public LeSupportedFeatures SupportedFeatures { get; }

        public LeSupportedFeaturesDataType(byte[] rawData) : base(DataFieldType.LESupportedFeatures)
        {
            if (rawData == null)
            {
                throw new ArgumentNullException(nameof(rawData));
            }

            // Shorter payloads are zero-padded to eight bytes because the mask is read as one 64-bit value.
            var paddedBytes = 8 - rawData.Length;
            if (paddedBytes <= 0)
            {
                // Payloads longer than eight bytes are stored whole, but only the first eight are
                // decoded.
                RawData = rawData.ToArray();
            }
            else
            {
                RawData = rawData.Concat(new byte[paddedBytes]).ToArray();
            }

            // Reads from the stored array in host byte order; bytes beyond the eighth do not
            // reach the mask.
            SupportedFeatures = (LeSupportedFeatures) BitConverter.ToUInt64(RawData.ToArray(), 0);
        }

        public LeSupportedFeaturesDataType(LeSupportedFeatures supportedFeatures) : base(DataFieldType.LESupportedFeatures)
        {
            SupportedFeatures = supportedFeatures;

            // Always eight bytes, so an encoded field carries a 9-byte length.
            RawData = BitConverter.GetBytes((UInt64) supportedFeatures);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return SupportedFeatures.ToString();
        }
    }
}
