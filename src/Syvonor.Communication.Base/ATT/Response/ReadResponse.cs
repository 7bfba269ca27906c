using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The value bytes of a Read, Read Blob or Read Multiple response.
    /// </summary>
    public class ReadResponse : AttResponseBase
    {
        public byte[] Data { get; }

        public ReadResponse(byte[] data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"Data: [{Data.ToHexString(false)}]";
    }
}
