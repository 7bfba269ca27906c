using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when no NoahLINK Wireless is attached where one was required.
	/// </summary>
	[Serializable]
	public class NoNoahLINKWirelessFoundException : NoahLINKWirelessException
	{
		public NoNoahLINKWirelessFoundException(string message)
		: base(message)
		{
		}

		public NoNoahLINKWirelessFoundException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected NoNoahLINKWirelessFoundException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
