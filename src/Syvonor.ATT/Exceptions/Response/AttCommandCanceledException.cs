/*
 * Exception for a canceled command that carries a ResponseOpcode and a connection handle. It
 * derives from AttException, not AttErrorResponseException, so it has no error code or attribute
 * handle, and AttErrorCodeToExceptionMapper never builds it. Both values survive serialization:
 * GetObjectData writes them as ushort under fixed keys, and the protected constructor reads the
 * same keys back.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core.Domain;

namespace Syvonor.ATT.Exceptions.Response
{
    [Serializable]
    public class AttCommandCanceledException : AttException
    {
        public ResponseOpcode OpCode { get; }
        public ConnectionHandle ConnectionHandle { get; }

        public AttCommandCanceledException()
        {
        }

        public AttCommandCanceledException(string message) : base(message)
        {
        }

        public AttCommandCanceledException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor passes no message, so Message is the default Exception text.
        /// </summary>
        public AttCommandCanceledException(ResponseOpcode opCode, ConnectionHandle connectionHandle)
        {
            OpCode = opCode;
            ConnectionHandle = connectionHandle;
        }

        protected AttCommandCanceledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            OpCode = (ResponseOpcode) info.GetUInt16("OpCode");
            // The keys must match those written in GetObjectData, or GetUInt16 throws
            // SerializationException.
            ConnectionHandle = new ConnectionHandle(info.GetUInt16("ConnHandle"));
        }

        #region Overrides

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            base.GetObjectData(info, context);
            // ReSharper disable once IdentifierTypo
            info.AddValue("OpCode", (ushort) OpCode, typeof(ushort));
            info.AddValue("ConnHandle", ConnectionHandle.Value, typeof(ushort));
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage] // Debugging only
        public override string ToString()
        {
            return $"{nameof( AttCommandCanceledException )}: {nameof( OpCode )}: {OpCode}, {nameof( ConnectionHandle )}: {ConnectionHandle}";
        }

        #endregion
    }
}
