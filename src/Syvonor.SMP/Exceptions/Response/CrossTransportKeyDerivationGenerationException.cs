/*
 * Represents an SMP error response with the CrossTransportKeyDerivationGenerationNotAllowed code;
 * the type name drops the NotAllowed suffix that the enum member carries.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class CrossTransportKeyDerivationGenerationException : SmpErrorResponseException
	{
		public CrossTransportKeyDerivationGenerationException()
		{
		}

		public CrossTransportKeyDerivationGenerationException(string message) : base(message)
		{
		}

		public CrossTransportKeyDerivationGenerationException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Deserialization is handled entirely by the base constructor, which restores opcode,
		/// error code and handle from the stored values.
		/// </summary>
		protected CrossTransportKeyDerivationGenerationException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		public CrossTransportKeyDerivationGenerationException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.CrossTransportKeyDerivationGenerationNotAllowed)
		{
		}
	}
}
