/*
 * Exception derived from SmpException with no members of its own beyond the standard message,
 * inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpDisconnectException : SmpException
	{
		public SmpDisconnectException()
		{
		}

		public SmpDisconnectException(string message) : base(message)
		{
		}

		public SmpDisconnectException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpDisconnectException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
