/*
 * Serializable exception with the standard constructors plus a composite-format one that builds
 * its message through ExceptionHelpers.SafeStringFormat.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.NoahLink
{
	[Serializable]
	public class AirLinkException : Exception
	{
		public AirLinkException() { }

		public AirLinkException(string message) : base(message) { }

		public AirLinkException(string message, Exception inner) : base(message, inner) { }

		/// <summary>
		/// A call with a string and an Exception binds to the inner-exception overload instead of
		/// this one.
		/// </summary>
		public AirLinkException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }

		protected AirLinkException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
