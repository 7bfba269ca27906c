/*
 * Base exception for ATT error responses, holding the failed request's opcode, the ATT error code,
 * the attribute handle and the connection handle. The context constructor fixes Message from
 * AttErrorCodeMapper at construction. ErrorMessage, by contrast, is built on first read and
 * cached, so an AddErrorCode call before that read changes ErrorMessage but never Message.
 * Serialization writes the four values as ushort under fixed keys, which the protected constructor
 * reads back.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using NibelungAttributeHandle = Syvonor.Core.Domain.AttributeHandle;
using NibelungConnectionHandle = Syvonor.Core.Domain.ConnectionHandle;

namespace Syvonor.ATT.Exceptions.Response
{
    [Serializable]
    public class AttErrorResponseException : AttException
    {
        /// <summary>
        /// Cache for ErrorMessage; null until the getter first runs.
        /// </summary>
        private string _errorMessage;

        public RequestCommandOpcode OpCode { get; }
        public AttErrorCode ErrorCode { get; }
        // ReSharper disable once MemberCanBePrivate.Global
        public string ErrorMessage
        {
            // Builds the mapped text followed by the code in hexadecimal in parentheses; for
            // example, InvalidHandle gives its table message followed by its hex value. For
            // objects from the message-only constructors, it describes the enum's default value.
            [DebuggerStepThrough]
            get => _errorMessage ?? (_errorMessage = $"{AttErrorCodeMapper.MapErrorCodeToString(ErrorCode)} (0x{ErrorCode:X})");
        }
        public NibelungAttributeHandle AttributeHandle { get; }
        public NibelungConnectionHandle ConnectionHandle { get; }

        public AttErrorResponseException()
        {
        }

        public AttErrorResponseException(string message) : base(message)
        {
        }

        public AttErrorResponseException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Message is the plain mapped text, without the hex suffix that ErrorMessage adds.
        /// </summary>
        public AttErrorResponseException(RequestCommandOpcode opCode, NibelungAttributeHandle attributeHandle,
                                         NibelungConnectionHandle connectionHandle, AttErrorCode errorCode)
            : base(AttErrorCodeMapper.MapErrorCodeToString(errorCode))
        {
            OpCode = opCode;
            ErrorCode = errorCode;
            AttributeHandle = attributeHandle;
            ConnectionHandle = connectionHandle;
        }

        public AttErrorResponseException(string format, params object[] args)
            : base(Core.ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        /// <summary>
        /// Reads back the keys written by GetObjectData; a missing key makes GetUInt16 throw
        /// SerializationException.
        /// </summary>
        protected AttErrorResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            OpCode = (RequestCommandOpcode) info.GetUInt16("OpCode");
            ErrorCode = (AttErrorCode) info.GetUInt16("ErrorCode");
            AttributeHandle = new NibelungAttributeHandle(info.GetUInt16("AttrHandle"));
            ConnectionHandle = new NibelungConnectionHandle(info.GetUInt16("ConnHandle"));
        }

        #region Overrides

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof( info ));
            }

            base.GetObjectData(info, context);
            // ReSharper disable once IdentifierTypo
            info.AddValue("OpCode", (ushort) OpCode, typeof(ushort));
            // Each value is stored with type ushort so that it matches the GetUInt16 reads in the
            // protected constructor.
            info.AddValue("ErrorCode", ErrorCode, typeof(ushort));
            info.AddValue("AttrHandle", AttributeHandle.Value, typeof(ushort));
            info.AddValue("ConnHandle", ConnectionHandle.Value, typeof(ushort));
        }

        [ExcludeFromCodeCoverage] // Debugging only
        public override string ToString()
        {
            // Reading ErrorMessage here fills its cache if nothing has filled it yet.
            return
                $"AttErrorResponse: Error Code: {ErrorMessage}, {nameof( OpCode )}: {OpCode}, {nameof( AttributeHandle )}: {AttributeHandle}, {nameof( ConnectionHandle )}: {ConnectionHandle}, {nameof( Message )}: {Message}";
        }

        #endregion
    }
}
