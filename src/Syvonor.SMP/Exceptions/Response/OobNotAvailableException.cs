/*
 * Exception for an SMP error response whose code is OobNotAvailable, serialized through the three
 * values its base class writes.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class OobNotAvailableException : SmpErrorResponseException
	{
		public OobNotAvailableException()
		{
		}

		public OobNotAvailableException(string message) : base(message)
		{
		}

		public OobNotAvailableException(string message, Exception inner) : base(message, inner)
		{
		}

		protected OobNotAvailableException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Only this constructor populates OpCode, ErrorCode and ConnectionHandle; the other public
		/// ones set just the message or inner exception.
		/// </summary>
		public OobNotAvailableException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.OobNotAvailable)
		{
		}
	}
}
