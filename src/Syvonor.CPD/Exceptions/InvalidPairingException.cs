using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when pairing failed after the link was established.
	/// </summary>
	[Serializable]
	public class InvalidPairingException : BondingException
	{
		public InvalidPairingException(string message, Exception inner)
		: base(message, inner)
		{
		}

		protected InvalidPairingException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
