/*
 * Represents an SMP error response with the NumericComparisonFailed code, adding no members of its
 * own beyond constructors that forward to SmpErrorResponseException.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP.Exceptions.Response
{
	[Serializable]
	public class NumericComparisonFailedException : SmpErrorResponseException
	{
		public NumericComparisonFailedException()
		{
		}

		public NumericComparisonFailedException(string message) : base(message)
		{
		}

		public NumericComparisonFailedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected NumericComparisonFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Records opCode and connectionHandle and fixes ErrorCode at NumericComparisonFailed; the
		/// message text is produced by the base class.
		/// </summary>
		public NumericComparisonFailedException(
			SmpOpcode opCode,
			ConnectionHandle connectionHandle) : base(opCode,
			connectionHandle, SmpErrorCode.NumericComparisonFailed)
		{
		}
	}
}
