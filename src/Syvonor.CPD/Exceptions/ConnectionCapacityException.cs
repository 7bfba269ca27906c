using System;
using System.Runtime.Serialization;

namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when the controller has no room for another connection.
	/// </summary>
	[Serializable]
	public class ConnectionCapacityException : CPDException
	{
		public ConnectionCapacityException(string message)
		: base(message)
		{
		}

		protected ConnectionCapacityException(SerializationInfo info, StreamingContext context)
		: base(info, context)
		{
		}
	}
}
