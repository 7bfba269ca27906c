using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The handle range and value of each group a Read By Group Type response lists.
    /// </summary>
    public class ReadByGroupTypeResponse : AttResponseBase
    {
        public IReadOnlyList<AttributeData> Items { get; }

        public ReadByGroupTypeResponse(IEnumerable<AttributeData> items)
        {
            Items = (items ?? throw new ArgumentNullException(nameof(items))).ToList();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Items: [{string.Join(", ", Items)}]";
    }
}
