/*
 * Exception derived from SmpException that adds no state, only forwarding message, inner exception
 * or serialization data to its base.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpEccKeyException : SmpException
	{
		public SmpEccKeyException()
		{
		}

		public SmpEccKeyException(string message) : base(message)
		{
		}

		public SmpEccKeyException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpEccKeyException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
