/*
 * Defines a timeout exception for device connections that, being a ConnectException, carries the
 * ConnectFailPhase in which the connect failed alongside the message and any inner exception.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.CPD.Device;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when connecting to a device timed out.
	/// </summary>
	[Serializable]
	public class CPDTimeoutException : ConnectException
	{
		public CPDTimeoutException(ConnectFailPhase failedPhase, string message)
		: base(failedPhase, message)
		{
		}

		public CPDTimeoutException(ConnectFailPhase failPhase, string message, Exception inner)
		: base(failPhase, message, inner)
		{
		}

		protected CPDTimeoutException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
