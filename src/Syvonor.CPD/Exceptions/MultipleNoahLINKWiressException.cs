using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when more than one NoahLINK Wireless is attached where exactly one was required.
	/// </summary>
	[Serializable]
	public class MultipleNoahLINKWiressException : NoahLINKWirelessException
	{
		public MultipleNoahLINKWiressException(string message)
		: base(message)
		{
		}

		public MultipleNoahLINKWiressException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected MultipleNoahLINKWiressException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
