/*
 * Exception for an SMP error response whose code is PairingNotSupported, exposing the opcode, code
 * and connection handle inherited from its base.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class PairingNotSupportedException : SmpErrorResponseException
	{
		public PairingNotSupportedException()
		{
		}

		public PairingNotSupportedException(string message) : base(message)
		{
		}

		public PairingNotSupportedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected PairingNotSupportedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// ErrorCode is PairingNotSupported when built this way, and Message is the mapped text for
		/// that code.
		/// </summary>
		public PairingNotSupportedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.PairingNotSupported)
		{
		}
	}
}
