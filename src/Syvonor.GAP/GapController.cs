/*
 * Reads GAP characteristics from a remote device through the GATT controller, one value per public
 * getter. Each getter caches its decoded value in a field after the first successful read, so
 * later calls make no GATT traffic. Every getter goes through GetSingleCharacteristicAsync, which
 * finds the GAP service once and its characteristics once, keeping both on the instance, then
 * reads one value by UUID. A missing characteristic is not cached, so the next call tries again.
 */
using System;
using System.Linq;
using System.Text; 
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.GAP; 
using Syvonor.Logging;
using Syvonor.Domain;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GATT;
using Syvonor.GATT.Domain;

namespace Syvonor.GAP
{
    public class GapController : BaseController, IGapController
    {
        private readonly IGattController _gattController;
        /// <summary>
        /// Set on first use and reused; its Characteristics collection is filled in lazily by
        /// GetSingleCharacteristicAsync.
        /// </summary>
        private IService _gapService;
        private string _deviceName;
        private ushort? _appearance;
        /// <summary>
        /// Caches the central address resolution value, not preferred connection parameters.
        /// </summary>
        private CentralAddressResolution? _ppcp;
        private PreferredConnectionParameters _preferredConnectionParameters;

        private new static ILogger Logger => LogManager.GetLogger<GapController>();

        public GapController(IConnectionInfo connectionInfo, IAttController attController, IGattController gattController) 
            : base(ValidateAll(connectionInfo, attController, gattController), connectionInfo)
        {
            _gattController = gattController;
            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", nameof(GapLayer), connectionInfo.ConnectionHandle);
        }

        /// <summary>
        /// Runs before the base constructor because it is evaluated as that constructor's argument,
        /// so null arguments throw before any base setup. It returns the logger that the base
        /// constructor needs.
        /// </summary>
        private static ILogger ValidateAll(IConnectionInfo connectionInfo, IAttController attController, IGattController gattController)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException(nameof(connectionInfo));
            if (attController == null)
                throw new ArgumentNullException(nameof(attController));
            if (gattController == null)
                throw new ArgumentNullException(nameof(gattController));
            return Logger;
        }

        public virtual async Task<string> GetDeviceNameAsync(CancellationToken cancellationToken)
        {
            LogApiCall("GetDeviceName()");
            if (_deviceName == null)
            {
                var data = await GetSingleCharacteristicAsync(GapConsts.DeviceNameAttribute, cancellationToken).ConfigureAwait(false);
                if (data == null)
                    throw new GapException("GAP Device Name not found");
                // The raw bytes are decoded as UTF-8; an empty value yields an empty name, which
                // is cached like any other name.
                _deviceName = Encoding.UTF8.GetString(data);
            }
            return _deviceName;
        }

        public virtual async Task<ushort> GetAppearanceAsync(CancellationToken cancellationToken)
        {
            LogApiCall("GetAppearance()");
            if (_appearance == null)
            {
                var data = await GetSingleCharacteristicAsync(GapConsts.AppearanceAttribute, cancellationToken).ConfigureAwait(false);
                if (data == null)
                    throw new GapException("GAP Appearance not found");
                // A one-byte value is widened; a two-byte value is read in host byte order, so
                // bytes 0x40 0x00 give 64 on a little-endian host. Any other length throws and
                // leaves the cache empty.
                switch (data.Length)
                {
                    case 1:
                        _appearance = data[0];
                        break;
                    case 2:
                        _appearance = BitConverter.ToUInt16(data, 0);
                        break;
                    default:
                        throw new GapException("Invalid Appearance Characteristic");
                }
            }
            return _appearance.Value;
        }

        public virtual async Task<PreferredConnectionParameters> GetPreferredConnectionParametersAsync(CancellationToken cancellationToken)
        {
            LogApiCall("GetPreferredConnectionParameters()");
            if (_preferredConnectionParameters == null)
            {
                var data = await GetSingleCharacteristicAsync(GapConsts.PPCPAttribute, cancellationToken)
                    .ConfigureAwait(false);
                // A missing characteristic returns null without caching, unlike the device name
                // and appearance getters, which throw.
                if (data == null)
                    return null;

                // Four 16-bit fields need 8 bytes, read at offsets 0, 2, 4 and 6; any bytes past
                // offset 7 are ignored.
                if (data.Length < 8)
                    throw new GapException("Invalid data received for PPCP Characteristic");

                _preferredConnectionParameters
                    = new PreferredConnectionParameters(BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2),
                        BitConverter.ToUInt16(data, 4), BitConverter.ToUInt16(data, 6));
                     
            }
            return _preferredConnectionParameters;
        }

        public virtual async Task<CentralAddressResolution> GetCentralAddressResolutionAsync(CancellationToken cancellationToken)
        {
            LogApiCall("GetCentralAddressResolution()");
            if (!_ppcp.HasValue)
            {
                var data = await GetSingleCharacteristicAsync(GapConsts.CentralAddressResolutionAttribute,
                    cancellationToken).ConfigureAwait(false);
                // A missing characteristic is reported as NotSupported, but this value is not
                // cached.
                if (data == null)
                    return CentralAddressResolution.NotSupported;

                var value = data[0];

                // Only 0 and 1 are accepted; any other first byte throws and nothing is cached.
                switch (value)
                {
                    case 0:
                        _ppcp = CentralAddressResolution.NotSupported;
                        break;
                    case 1:
                        _ppcp = CentralAddressResolution.Supported;
                        break;
                    default:
                        throw new GapException("Unrecognized value for PPCP ({0})", value);
                }
            }

            return _ppcp.Value;
        }

        private async Task<byte[]> GetSingleCharacteristicAsync(Uuid uuid, CancellationToken cancellationToken)
        {
            if (_gapService == null)
            {
                // The first service matching the GAP UUID is used; if none is found, the call
                // throws and the next call searches again.
                var gap = await _gattController.DiscoverSpecificServiceAsync(GapConsts.GenericAccessProfileUuid, true, cancellationToken).ConfigureAwait(false);
                _gapService = gap.FirstOrDefault();
                if (_gapService == null)
                    throw new GapException("GAP Service not found");
            }

            // Characteristics are discovered only when the collection is null or empty, within the
            // service's handle range. Each one is linked back to the service before the collection
            // is stored.
            if ((_gapService.Characteristics == null) || (_gapService.Characteristics.Count == 0))
            {
                var classify = await _gattController.DiscoverAllCharacteristicsAsync(_gapService.StartHandle,
                    _gapService.ServiceEndHandle, cancellationToken).ConfigureAwait(false);
                foreach (var extra in classify)
                    (extra as ICharacteristicEx).SetService(_gapService);

                _gapService.Characteristics = new CharacteristicsCollection(classify);
            }

            // The lookup by UUID yields null when the service has no characteristic with that
            // UUID, which callers treat as "not present".
            var characteristics = _gapService.Characteristics[uuid];
            // Let's get out as soon as possible
            if (characteristics == null)
                return null;

            return await _gattController.ReadCharacteristicsValueAsync(characteristics.ValueHandle, cancellationToken).ConfigureAwait(false);
        }

        #region IDisposable Support

        /// <summary>
        /// Holds no resources here; subclasses can override to release their own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
