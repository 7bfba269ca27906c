/*
 * Represents an SMP error response with the PairingInProgress code; all behaviour beyond choosing
 * that code lives in SmpErrorResponseException.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class PairingInProgressException : SmpErrorResponseException
	{
		public PairingInProgressException()
		{
		}

		public PairingInProgressException(string message) : base(message)
		{
		}

		public PairingInProgressException(string message, Exception inner) : base(message, inner)
		{
		}

		protected PairingInProgressException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Pairs the fixed PairingInProgress code with the caller's opcode and connection handle
		/// for the base constructor.
		/// </summary>
		public PairingInProgressException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.PairingInProgress)
		{
		}
	}
}
