/*
 * Exception for an SMP error response whose code is InvalidParameters; the string constructors set
 * only the message, leaving the response fields unset.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class InvalidParametersException : SmpErrorResponseException
	{
		public InvalidParametersException()
		{
		}

		public InvalidParametersException(string message) : base(message)
		{
		}

		public InvalidParametersException(string message, Exception inner) : base(message, inner)
		{
		}

		protected InvalidParametersException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Chains to the base constructor with ErrorCode fixed to InvalidParameters.
		/// </summary>
		public InvalidParametersException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.InvalidParameters)
		{
		}
	}
}
