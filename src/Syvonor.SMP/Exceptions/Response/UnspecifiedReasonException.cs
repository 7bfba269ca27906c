/*
 * Represents an SMP error response with the UnspecifiedReason code; the parameterless and message
 * constructors leave the response fields at their defaults.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class UnspecifiedReasonException : SmpErrorResponseException
	{
		public UnspecifiedReasonException()
		{
		}

		public UnspecifiedReasonException(string message) : base(message)
		{
		}

		public UnspecifiedReasonException(string message, Exception inner) : base(message, inner)
		{
		}

		protected UnspecifiedReasonException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Supplies UnspecifiedReason as the error code, so the base class sets Message from that
		/// code's mapped text.
		/// </summary>
		public UnspecifiedReasonException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.UnspecifiedReason)
		{
		}
	}
}
