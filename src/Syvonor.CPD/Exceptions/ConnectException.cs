/*
 * Exception that records the connect phase that failed along with the message. Constructors taking
 * no phase set NotFailed, while the parameterless one leaves the enum default. The phase survives
 * serialization as a UInt16 under the "ConnectFailPhase" key.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.CPD.Device;
using Syvonor.Core;

namespace Syvonor.CPD.Exceptions
{
	[Serializable]
	public class ConnectException : CPDException
	{
		/// <summary>
		/// Where the connection failed
		/// </summary>
		public ConnectFailPhase ConnectFailPhase { get; }

		public ConnectException()
		{
		}

		public ConnectException(ConnectFailPhase failedPhase, string message)
		: base(message)
		{
			ConnectFailPhase = failedPhase;
		}

		public ConnectException(string message)
		: base(message)
		{
			ConnectFailPhase = ConnectFailPhase.NotFailed;
		}

		public ConnectException(ConnectFailPhase failPhase, string message, Exception inner)
		: base(message, inner)
		{
			ConnectFailPhase = failPhase;
		}

		public ConnectException(string message, Exception inner)
		: base(message, inner)
		{
			ConnectFailPhase = ConnectFailPhase.NotFailed;
		}

		/// <summary>
		/// The message is built by ExceptionHelpers.SafeStringFormat from format and args rather
		/// than passed in directly.
		/// </summary>
		public ConnectException(ConnectFailPhase failedPhase, string format, params object[] args)
			: base(ExceptionHelpers.SafeStringFormat(format, args))
		{
			ConnectFailPhase = failedPhase;
		}

		protected ConnectException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
			// Key name and UInt16 width must match what GetObjectData writes, or deserialization
			// fails or restores the wrong phase.
			ConnectFailPhase = (ConnectFailPhase)info.GetUInt16("ConnectFailPhase");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException(nameof(info));

			// Base data is written first so message and inner exception are kept alongside the
			// phase.
			base.GetObjectData(info, context);
			info.AddValue("ConnectFailPhase", (UInt16)ConnectFailPhase, typeof(UInt16));
		}
	}
}
