using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the peer failed the pairing.
	/// </summary>
	[Serializable]
	public class BondingAuthException : BondingException
	{
		public BondingAuthException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected BondingAuthException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
