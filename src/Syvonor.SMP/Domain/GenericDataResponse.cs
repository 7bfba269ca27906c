using Syvonor.Communication.Base.SMP;
using System;

namespace Syvonor.SMP.Domain
{
    /// <summary>
    /// SMP response containing generic data
    /// </summary>
    public class GenericDataResponse : SmpResponseBase
    {
        /// <summary>
        /// Never null; the constructor rejects a null payload. An empty array is accepted.
        /// </summary>
        public byte[] Value { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">Payload for the SMP response</param>
        public GenericDataResponse(byte[] value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }
    }
}
