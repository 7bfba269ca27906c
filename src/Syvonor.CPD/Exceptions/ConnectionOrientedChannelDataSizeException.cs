using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when data does not fit the Connection-Oriented channel.
	/// </summary>
	[Serializable]
	public class ConnectionOrientedChannelDataSizeException : ConnectionOrientedChannelException
	{
		public ConnectionOrientedChannelDataSizeException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected ConnectionOrientedChannelDataSizeException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
