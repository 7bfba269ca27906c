using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// The server's echo of a queued part: handle, offset and value, to be compared with what was
    /// sent.
    /// </summary>
    public class PrepareWriteResponse : AttResponseBase
    {
        public AttributeHandle AttributeHandle { get; }
        public ushort Offset { get; }
        public byte[] Value { get; }

        public PrepareWriteResponse(AttributeHandle attributeHandle, ushort offset, byte[] value)
        {
            AttributeHandle = attributeHandle;
            Offset = offset;
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"AttributeHandle: {AttributeHandle}, Offset: {Offset}, Value: [{Value.ToHexString(false)}]";
    }
}
