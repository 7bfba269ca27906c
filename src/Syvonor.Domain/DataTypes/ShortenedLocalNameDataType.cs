using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;

namespace Syvonor.Domain.DataTypes
{
    /// <summary>
    /// Shortened Local Name (AD type 0x08), read like CompleteLocalNameDataType.
    /// </summary>
    public class ShortenedLocalNameDataType : BaseDataType
    {
        public string LocalName { get; }

        public ShortenedLocalNameDataType(byte[] data)
            : base(DataFieldType.ShortenedLocalName, data)
        {
            // Surrounding whitespace is dropped, as for the complete name.
            LocalName = ParsingHelpers.ParseBtUtf8String(data).Trim();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return LocalName;
        }
    }
}
