using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The handle and type of each attribute a Find Information response lists.
    /// </summary>
    public class FindInformationResponse : AttResponseBase
    {
        public IReadOnlyList<HandleUuidPair> Items { get; }

        public FindInformationResponse(IEnumerable<HandleUuidPair> items)
        {
            Items = (items ?? throw new ArgumentNullException(nameof(items))).ToList();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Items: [{string.Join(", ", Items)}]";
    }
}
