/*
 * Exception derived straight from SmpException, with only message, inner-exception and
 * serialization constructors and no opcode, error code or connection handle.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpConfirmValueFailedException : SmpException
	{
		public SmpConfirmValueFailedException()
		{
		}

		public SmpConfirmValueFailedException(string message) : base(message)
		{
		}

		public SmpConfirmValueFailedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpConfirmValueFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
