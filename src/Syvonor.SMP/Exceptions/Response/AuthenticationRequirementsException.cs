/*
 * Represents an SMP error response carrying the AuthenticationRequirements code; the message-based
 * constructors leave OpCode, ErrorCode and ConnectionHandle at their defaults.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class AuthenticationRequirementsException : SmpErrorResponseException
	{
		public AuthenticationRequirementsException()
		{
		}

		public AuthenticationRequirementsException(string message) : base(message)
		{
		}

		public AuthenticationRequirementsException(string message, Exception inner) : base(message, inner)
		{
		}

		protected AuthenticationRequirementsException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Passes the fixed AuthenticationRequirements code to the base constructor, which also
		/// derives the exception message from that code.
		/// </summary>
		public AuthenticationRequirementsException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.AuthenticationRequirements)
		{
		}
	}
}
