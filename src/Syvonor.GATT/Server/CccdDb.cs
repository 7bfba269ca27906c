/*
 * Records, for each connection, which characteristics its client subscribed to, keyed by the
 * characteristic's ValueHandle in one AttributeDb per connection. Lookups for unknown connections
 * answer Disable. GetCharacteristicSubscriptions gathers the options other than Disable across all
 * connections, and Remove forgets a connection entirely.
 */
using System.Collections.Generic;
using Syvonor.Core.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
    public class CccdDb
    {
        private readonly Dictionary<ConnectionHandle, AttributeDb> _connectionDb;

        public CccdDb()
        {
            _connectionDb = new Dictionary<ConnectionHandle, AttributeDb>();
        }

        /// <summary>
        /// The per-connection AttributeDb is created on the first call for that connection, even
        /// when opt is Disable.
        /// </summary>
        public void Subscribe(ConnectionHandle connHandle, ICharacteristic characteristic, SubscribeOptions opt)
        {
            if (!_connectionDb.ContainsKey(connHandle))
            {
                _connectionDb.Add(connHandle, new AttributeDb());
            }

            _connectionDb[connHandle].Subscribe(characteristic.ValueHandle, opt);
        }

        public SubscribeOptions GetOption(ConnectionHandle connHandle, ICharacteristic characteristic)
        {
            if (!_connectionDb.ContainsKey(connHandle))
            {
                return SubscribeOptions.Disable;
            }

            return _connectionDb[connHandle].GetOption(characteristic.ValueHandle);
        }

        /// <summary>
        /// Returns a new dictionary, so callers can change it without touching the stored state;
        /// connections whose option is Disable are left out.
        /// </summary>
        public Dictionary<ConnectionHandle, SubscribeOptions> GetCharacteristicSubscriptions(ICharacteristic characteristic)
        {
            var subs = new Dictionary<ConnectionHandle, SubscribeOptions>();
            foreach (var clientDb in _connectionDb)
            {
                var option = clientDb.Value.GetOption(characteristic.ValueHandle);
                if (!option.Equals(SubscribeOptions.Disable))
                {
                    subs.Add(clientDb.Key, option);
                }
            }

            return subs;
        }

        /// <summary>
        /// Removing a connection that was never added does nothing.
        /// </summary>
        public void Remove(ConnectionHandle connHandle)
        {
            _connectionDb.Remove(connHandle);
        }

        public override string ToString()
        {
            return _connectionDb.ToDebugString();
        }
    }
}
