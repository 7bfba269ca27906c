using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when connecting to a device that is already connected.
	/// </summary>
	[Serializable]
	public class AlreadyConnectedException : CPDException
	{
		public AlreadyConnectedException(string message)
		: base(message)
		{
		}

		protected AlreadyConnectedException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
