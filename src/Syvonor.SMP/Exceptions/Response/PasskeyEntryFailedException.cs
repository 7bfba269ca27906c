/*
 * Represents an SMP error response with the PasskeyEntryFailed code, with the usual four exception
 * constructors plus one that records the response details.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class PasskeyEntryFailedException : SmpErrorResponseException
	{
		public PasskeyEntryFailedException()
		{
		}

		public PasskeyEntryFailedException(string message) : base(message)
		{
		}

		public PasskeyEntryFailedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected PasskeyEntryFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Hands the fixed PasskeyEntryFailed code to the base constructor along with opCode and
		/// connectionHandle.
		/// </summary>
		public PasskeyEntryFailedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.PasskeyEntryFailed)
		{
		}
	}
}
