using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the NoahLINK Wireless runs a firmware version that is not supported.
	/// </summary>
	[Serializable]
	public class FirmwareVersionException : CPDException
	{
		public FirmwareVersionException(string message)
		: base(message)
		{
		}

		protected FirmwareVersionException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
