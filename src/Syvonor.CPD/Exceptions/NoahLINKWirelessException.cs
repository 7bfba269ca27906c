using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the attached NoahLINK Wireless devices could not be listed.
	/// </summary>
	[Serializable]
	public class NoahLINKWirelessException : CPDException
	{
		public NoahLINKWirelessException(string message)
		: base(message)
		{
		}

		public NoahLINKWirelessException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected NoahLINKWirelessException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
