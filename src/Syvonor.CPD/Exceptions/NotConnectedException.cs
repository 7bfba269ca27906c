using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when an operation needs a connection to the device and there is none.
	/// </summary>
	[Serializable]
	public class NotConnectedException : CPDException
	{
		public NotConnectedException(string message)
		: base(message)
		{
		}

		public NotConnectedException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected NotConnectedException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
