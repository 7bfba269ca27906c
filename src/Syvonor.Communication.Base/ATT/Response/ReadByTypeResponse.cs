using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The handle and value of each attribute a Read By Type response lists.
    /// </summary>
    public class ReadByTypeResponse : AttResponseBase
    {
        public IReadOnlyList<HandleDataPair> Items { get; }

        public ReadByTypeResponse(IEnumerable<HandleDataPair> items)
        {
            Items = (items ?? throw new ArgumentNullException(nameof(items))).ToList();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Items: [{string.Join(", ", Items)}]";
    }
}
