/*
 * Exception derived directly from SmpException, separate from the response-based
 * RepeatedAttemptsException, and holding no opcode, error code or connection handle.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpRepeatedAttemptsException : SmpException
	{
		public SmpRepeatedAttemptsException()
		{
		}

		public SmpRepeatedAttemptsException(string message) : base(message)
		{
		}

		public SmpRepeatedAttemptsException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpRepeatedAttemptsException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
