/*
 * Event data holding the handle of a removed connection, stored as given without checks. ToString
 * prints the handle for logs.
 */
using Syvonor.Core;
using Syvonor.Core.Domain;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base
{
	public class ConnectionRemovedEventArgs : EventArgs
	{
		public ConnectionHandle ConnectionHandle { get; }

		public ConnectionRemovedEventArgs(ConnectionHandle connectionHandle)
		{
			ConnectionHandle = connectionHandle;
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return string.Format("ConnectionHandle: {0}", ConnectionHandle);
		}
	}
}
