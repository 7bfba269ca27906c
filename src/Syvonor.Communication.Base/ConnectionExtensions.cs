using System;

namespace Syvonor.Communication.Base
{
	public static class ConnectionExtensions
	{
		/// <summary>
		/// Runs the action only on a live connection and swallows every exception, including ones
		/// thrown by the action itself.
		/// </summary>
		public static void SafeWithController<T>(this IConnection connection, Action<T> action) where T : class, IController
		{
			try
			{
				if (connection != null && connection.IsConnected)
				{
					action(connection.GetController<T>());
				}
			}
			catch
			{
				// we don't need to do anything here if the connection has been disconnected while processing like
				// for instance a setup PHY which deviates from the default will fail if the connection is
				// canceled while waiting for the reply
			}
		}
	}
}
