/*
 * Represents an SMP error response with the EncryptionKeySize code, carrying the opcode and
 * connection handle through SmpErrorResponseException.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class EncryptionKeySizeException : SmpErrorResponseException
	{
		public EncryptionKeySizeException()
		{
		}

		public EncryptionKeySizeException(string message) : base(message)
		{
		}

		public EncryptionKeySizeException(string message, Exception inner) : base(message, inner)
		{
		}

		protected EncryptionKeySizeException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Forwards the fixed EncryptionKeySize code together with the given opcode and handle to
		/// the base constructor.
		/// </summary>
		public EncryptionKeySizeException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.EncryptionKeySize)
		{
		}
	}
}
