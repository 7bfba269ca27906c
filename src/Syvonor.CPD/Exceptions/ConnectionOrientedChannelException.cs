/*
 * Defines the base exception for Connection-Oriented channel failures. The connect and data-size
 * exceptions derive from it, so catching it covers both.
 */
using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a Connection-Oriented channel operation fails.
	/// </summary>
	[Serializable]
	public class ConnectionOrientedChannelException : CPDException
	{
		public ConnectionOrientedChannelException(string message)
		: base(message)
		{
		}

		public ConnectionOrientedChannelException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected ConnectionOrientedChannelException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
