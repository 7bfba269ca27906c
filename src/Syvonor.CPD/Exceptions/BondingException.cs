using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when bonding cannot be done or has not been established.
	/// </summary>
	[Serializable]
	public class BondingException : CPDException
	{
		public BondingException(string message)
		: base(message)
		{
		}

		public BondingException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected BondingException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
