/*
 * Exception for an SMP error response whose code is RepeatedAttempts; unlike
 * SmpRepeatedAttemptsException it derives from SmpErrorResponseException and so carries opcode and
 * handle.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class RepeatedAttemptsException : SmpErrorResponseException
	{
		public RepeatedAttemptsException()
		{
		}

		public RepeatedAttemptsException(string message) : base(message)
		{
		}

		public RepeatedAttemptsException(string message, Exception inner) : base(message, inner)
		{
		}

		protected RepeatedAttemptsException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Fixes ErrorCode at RepeatedAttempts and stores the given opcode and handle.
		/// </summary>
		public RepeatedAttemptsException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.RepeatedAttempts)
		{
		}
	}
}
