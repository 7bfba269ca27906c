/*
 * Exception type for HCI errors, with the usual constructors plus a formatted-message overload and
 * a serialization constructor.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.Communication.Base.HCI
{
	[Serializable]
	public class HciException : Exception
	{
		public HciException() {}
		public HciException(string message) : base(message) {}

		public HciException(string message, Exception inner) : base(message, inner) {}
		/// <summary>
		/// The message is built by ExceptionHelpers.SafeStringFormat from the format string and
		/// arguments.
		/// </summary>
		public HciException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) {}

		protected HciException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
