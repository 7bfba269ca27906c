using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a connection request was canceled.
	/// </summary>
	[Serializable]
	public class ConnectionCancelException : ConnectException
	{
		public ConnectionCancelException(string message)
		: base(message)
		{
		}

		protected ConnectionCancelException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
