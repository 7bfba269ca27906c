/*
 * Root of the SMP exception types, derived from Exception, with an extra constructor that builds
 * its message from a format string.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpException : Exception
	{
		public SmpException()
		{
		}

		public SmpException(string message) : base(message)
		{
		}

		/// <summary>
		/// The message is produced by ExceptionHelpers.SafeStringFormat from format and args.
		/// </summary>
		public SmpException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args))
		{
		}

		public SmpException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}
}
