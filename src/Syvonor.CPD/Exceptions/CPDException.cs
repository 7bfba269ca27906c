/*
 * Defines the base exception the CPD API throws, with the usual constructor set plus one that
 * builds its message from a format string and arguments.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Base of the exceptions the CPD API throws.
	/// </summary>
	[Serializable]
	public class CPDException : Exception
	{
		public CPDException()
		{
		}

		public CPDException(string message)
		: base(message)
		{
		}

		public CPDException(string message, Exception inner)
		: base(message, inner)
		{
		}

		/// <summary>
		/// The message is built by ExceptionHelpers.SafeStringFormat from format and args.
		/// </summary>
		public CPDException(Exception inner, string format, params object[] args)
		: base(ExceptionHelpers.SafeStringFormat(format, args), inner)
		{
		}

		protected CPDException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
