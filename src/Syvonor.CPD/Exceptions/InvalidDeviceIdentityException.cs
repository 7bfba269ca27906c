using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a DeviceIdentity object cannot be read or is incomplete.
	/// </summary>
	[Serializable]
	public class InvalidDeviceIdentityException : CPDException
	{
		public InvalidDeviceIdentityException(string message)
		: base(message)
		{
		}

		public InvalidDeviceIdentityException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected InvalidDeviceIdentityException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
