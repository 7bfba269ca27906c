/*
 * A timeout subtype of ConnectionOrientedChannelException, so handlers that catch the base channel
 * exception also receive it.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a Connection-Oriented channel operation timed out.
	/// </summary>
	[Serializable]
	public class ConnectionOrientedChannelTimeoutException : ConnectionOrientedChannelException
	{
		/// <summary>
		/// The only public constructor requires an inner exception, which keeps the underlying
		/// cause of the timeout attached.
		/// </summary>
		public ConnectionOrientedChannelTimeoutException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected ConnectionOrientedChannelTimeoutException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
