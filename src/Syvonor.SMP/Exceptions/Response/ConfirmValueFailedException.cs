/*
 * Wraps an SMP error response with the ConfirmValueFailed code, as distinct from
 * SmpConfirmValueFailedException, which derives from SmpException directly and carries no opcode
 * or handle.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class ConfirmValueFailedException : SmpErrorResponseException
	{
		public ConfirmValueFailedException()
		{
		}

		public ConfirmValueFailedException(string message) : base(message)
		{
		}

		public ConfirmValueFailedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected ConfirmValueFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Sets ErrorCode to ConfirmValueFailed and records opCode and connectionHandle.
		/// </summary>
		public ConfirmValueFailedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.ConfirmValueFailed)
		{
		}
	}
}
