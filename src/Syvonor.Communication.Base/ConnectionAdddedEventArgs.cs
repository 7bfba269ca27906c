/*
 * Event data carrying a newly added connection. The constructor rejects null, and ToString shows
 * the connection's own text.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base
{
	[ExcludeFromCodeCoverage]
	public class ConnectionAdddedEventArgs : EventArgs
	{
		public IConnection Connection { get; }

		public ConnectionAdddedEventArgs(IConnection connection)
		{
			Connection = connection ?? throw new ArgumentNullException(nameof(connection));
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return string.Format("Connection: {0}", Connection);
		}
	}
}
