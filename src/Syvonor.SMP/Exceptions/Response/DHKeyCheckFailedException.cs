/*
 * Exception for an SMP error response whose code is DHKeyCheckFailed; only the opcode-and-handle
 * constructor sets the inherited response fields.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class DHKeyCheckFailedException : SmpErrorResponseException
	{
		public DHKeyCheckFailedException()
		{
		}

		public DHKeyCheckFailedException(string message) : base(message)
		{
		}

		public DHKeyCheckFailedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected DHKeyCheckFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// The message comes from the base class mapping DHKeyCheckFailed to text, not from the
		/// caller.
		/// </summary>
		public DHKeyCheckFailedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.DHKeyCheckFailed)
		{
		}
	}
}
