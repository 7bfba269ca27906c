using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the NoahLINK Wireless itself has been disconnected from USB.
	/// </summary>
	[Serializable]
	public class UsbNotConnectedException : NotConnectedException
	{
		public UsbNotConnectedException(string message)
		: base(message)
		{
		}

		protected UsbNotConnectedException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
