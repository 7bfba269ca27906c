using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The values of a Read Multiple Variable response, in the order the handles were requested.
    /// </summary>
    public class ReadMultipleVariableResponse : AttResponseBase
    {
        public IReadOnlyList<byte[]> Values { get; }

        public ReadMultipleVariableResponse(IEnumerable<byte[]> values)
        {
            Values = (values ?? throw new ArgumentNullException(nameof(values))).ToList();
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Values: {Values.Count}";
    }
}
