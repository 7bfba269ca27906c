/*
 * Reads a characteristic's Client Characteristic Configuration descriptor to tell whether
 * notifications or indications are switched on. Both checks first resolve the descriptor through
 * GetCccdDescriptor. That method looks the descriptor up once in the characteristic's Descriptors
 * and caches it in _cccdDescriptor. Each check then compares the descriptor's current two-byte
 * value with the Notify or Indicate pattern.
 */
using System;
using Syvonor.GATT.Server;
using Syvonor.Logging;

namespace Syvonor.GATT.Domain
{
    public class CccdHelper
    {
        /// <summary>
        /// Each access builds a new array, so callers may change the returned bytes without
        /// affecting later reads.
        /// </summary>
        public static byte[] None => new byte[2];
        public static byte[] Notify => new[] { (byte)SubscribeOptions.Notify, (byte)0 };
        public static byte[] Indicate => new[] { (byte)SubscribeOptions.Indicate, (byte)0 };

        private readonly ICharacteristic _characteristic;
        private readonly ILogger _logger;
        private IDescriptor _cccdDescriptor;

        public CccdHelper(ICharacteristic characteristic, ILogger logger)
        {
            _characteristic = characteristic;
            _logger = logger;
        }

        public bool NotificationsEnabled()
        {
            _cccdDescriptor = GetCccdDescriptor();
            if (_cccdDescriptor==null)
                return false;
            var val = _cccdDescriptor.GetValue();
            if (val == null)
                return false;
            // Only an exact two-byte match counts; a null value, a value of another length or any
            // other byte pattern gives false.
            return val.Length == 2 && val[0] == Notify[0] && val[1] == Notify[1];
        }

        public bool IndicationsEnabled()
        {
            _cccdDescriptor = GetCccdDescriptor();
            if (_cccdDescriptor == null)
                return false;
            var val = _cccdDescriptor.GetValue();
            if (val == null)
                return false;
            return val.Length == 2 && val[0] == Indicate[0] && val[1] == Indicate[1];
        }
        public IDescriptor GetCccdDescriptor()
        {
            // The lookup runs only until it succeeds; once a descriptor is cached, later changes
            // to the characteristic's descriptor list are not seen.
            if (_cccdDescriptor==null)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("GetCccdDescriptor({0}) - Loading CCCD Descriptor", _characteristic.Uuid);
                }

                _cccdDescriptor =
                    _characteristic.Descriptors[GattConsts.Uuids.CccdUuid];

                if (_cccdDescriptor == null)
                {
                    // A characteristic without a CCCD makes this method, and so both Enabled
                    // checks, throw instead of returning false.
                    throw new InvalidOperationException(
                        $"CCCD not found for Characteristics {_characteristic.Uuid}");
                }

                if (_logger.IsTraceEnabled)
                {
                    _logger.Trace("GetCccdDescriptor({0}) - Caching CCCD Descriptor", _characteristic.Uuid);
                }

            }
            return _cccdDescriptor;
        }
    }
}
