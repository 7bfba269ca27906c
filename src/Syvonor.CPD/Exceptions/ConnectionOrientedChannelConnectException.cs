using System;
using System.Runtime.Serialization;
using Syvonor.CPD.Device.COC;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a Connection-Oriented channel could not be established; RejectReason says why
	/// the peer refused it, None when it did not answer with a refusal.
	/// </summary>
	[Serializable]
	public class ConnectionOrientedChannelConnectException : ConnectionOrientedChannelException
	{
		public ConnectionRejectReason RejectReason { get; }

		public ConnectionOrientedChannelConnectException(string message, Exception inner)
		: base(message, inner)
		{
		}

		public ConnectionOrientedChannelConnectException(string message, ConnectionRejectReason rejectReason, Exception inner)
		: base(message, inner)
		{
			RejectReason = rejectReason;
		}

		protected ConnectionOrientedChannelConnectException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
