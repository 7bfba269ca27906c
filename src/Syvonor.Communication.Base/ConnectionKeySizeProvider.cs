/*
 * Reports the encryption key size for a connection handle by looking the connection up in the list
 * and asking its ISmpController. An unknown handle and an unencrypted link both yield 0.
 */
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.Communication.Base
{
	public class ConnectionKeySizeProvider : IConnectionKeySizeProvider
	{
		private readonly IConnectionList _connectionList;

		public ConnectionKeySizeProvider(IConnectionList connectionList)
		{
			_connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));
		}

		public int GetKeySizeForConnection(ConnectionHandle connectionHandle)
		{
			var keySize = 0;

			var connection = _connectionList.GetConnection(connectionHandle);
			if (connection != null)
			{
				var smpController = connection.GetController<ISmpController>();
				if (smpController.IsEncrypted)
				{
					keySize = smpController.KeySize;
				}
			}

			return keySize;
		}
	}
}
