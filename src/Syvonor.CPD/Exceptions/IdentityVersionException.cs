using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a DeviceIdentity was saved in a version that cannot be read.
	/// </summary>
	[Serializable]
	public class IdentityVersionException : CPDException
	{
		public IdentityVersionException(string format, params object[] args)
		: base(ExceptionHelpers.SafeStringFormat(format, args))
		{
		}

		protected IdentityVersionException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
