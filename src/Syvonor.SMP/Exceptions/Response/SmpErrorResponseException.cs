/*
 * Base for exceptions reporting an SMP error response, holding the opcode, SMP error code and
 * connection handle. Subclasses pass a fixed code to the three-argument constructor, which also
 * maps that code to the message. Serialization stores the three values as ushort entries that the
 * protected constructor reads back.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class SmpErrorResponseException : SmpException
	{
		public SmpOpcode OpCode { get; }

		public SmpErrorCode ErrorCode { get; }

		public ConnectionHandle ConnectionHandle { get; }

		public SmpErrorResponseException()
		{
		}

		public SmpErrorResponseException(string message) : base(message)
		{
		}

		/// <summary>
		/// Calls with a single string bind to the message constructor instead, since C# prefers the
		/// non-params form.
		/// </summary>
		public SmpErrorResponseException(string format, params object[] args) : base(
			ExceptionHelpers.SafeStringFormat(format, args))
		{
		}

		public SmpErrorResponseException(string message, Exception inner) : base(message, inner)
		{
		}

		public SmpErrorResponseException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle,
			SmpErrorCode errorCode) : base(SmpErrorCodeMapper.MapErrorCodeToString(errorCode))
		{
			OpCode = opCode;
			ErrorCode = errorCode;
			ConnectionHandle = connectionHandle;
		}

		protected SmpErrorResponseException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
			// Keys must match those written in GetObjectData exactly, including the lower-case
			// errorCode.
			OpCode = (SmpOpcode) info.GetUInt16("OpCode");
			ErrorCode = (SmpErrorCode) info.GetUInt16("errorCode");
			ConnectionHandle = new ConnectionHandle(info.GetUInt16("ConnHandle"));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			base.GetObjectData(info, context);
			info.AddValue("OpCode", (ushort) OpCode, typeof(ushort));
			info.AddValue("errorCode", (ushort) ErrorCode, typeof(ushort));
			info.AddValue("ConnHandle", ConnectionHandle.Value, typeof(ushort));
		}

		public override string ToString()
		{
			// ErrorCode appears as its enum name and then as unpadded hex of its numeric value; a
			// value of 10 prints as 0xA.
			return string.Format("SmpErrorResponse: OpCode: {0}, errorCode: {1} (0x{2:X}), ConnectionHandle: {3}, Message: {4}",
				OpCode, ErrorCode, (int)ErrorCode, ConnectionHandle, Message);
		}
	}
}
