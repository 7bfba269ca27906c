using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the firmware of a NoahLINK Wireless cannot be read or updated.
	/// </summary>
	[Serializable]
	public class FirmwareUpdateException : CPDException
	{
		public FirmwareUpdateException(string message)
		: base(message)
		{
		}

		protected FirmwareUpdateException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
