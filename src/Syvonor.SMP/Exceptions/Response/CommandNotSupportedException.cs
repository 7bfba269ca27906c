/*
 * Exception for an SMP error response whose code is CommandNotSupported, built on
 * SmpErrorResponseException so it shares that class's fields, message and serialization.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class CommandNotSupportedException : SmpErrorResponseException
	{
		public CommandNotSupportedException()
		{
		}

		public CommandNotSupportedException(string message) : base(message)
		{
		}

		public CommandNotSupportedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected CommandNotSupportedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// The error code is hard-wired, so only the failing opcode and the connection handle vary
		/// between instances.
		/// </summary>
		public CommandNotSupportedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.CommandNotSupported)
		{
		}
	}
}
