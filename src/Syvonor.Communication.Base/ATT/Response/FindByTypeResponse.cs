using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The found handle and group end handle of each match of a Find By Type Value response.
    /// </summary>
    public class FindByTypeResponse : AttResponseBase
    {
        public IReadOnlyList<HandleHandlePair> Items { get; }

        public FindByTypeResponse(IEnumerable<HandleHandlePair> items)
        {
            Items = (items ?? throw new ArgumentNullException(nameof(items))).ToList();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Items: [{string.Join(", ", Items)}]";
    }
}
