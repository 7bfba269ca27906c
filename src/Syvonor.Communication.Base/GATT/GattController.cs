/*
 * Wraps a GattProtocol, built from the supplied ATT controller and entity factory, and forwards
 * GATT discovery and read requests to it, logging each request first. Alongside this it keeps a
 * local list of primary services. DiscoverAllServicesAsync replaces that list,
 * DiscoverSpecificServiceAsync appends to it, and ForgetAllServices and Dispose empty it. Every
 * await uses ConfigureAwait(false), so continuations do not resume on the caller's synchronization
 * context. All three constructor arguments are checked for null before the base constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT;
using Syvonor.GATT.Domain;
using Syvonor.Logging;

namespace Syvonor.Communication.Base.GATT
{
    public class GattController : BaseController, IGattControllerEx
    {
        /// <summary>
        /// Set on the first disposing call so that later Dispose calls leave the service list
        /// alone.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Cache of discovered primary services. DiscoverAllServicesAsync returns this same list
        /// instance, so a later AddRange or Clear changes what that earlier caller holds.
        /// </summary>
        private List<IService> _services;
        internal IGattEntityFactory GattFactory { get; }

        /// <summary>
        /// Static so that ValidateAll can use it while the base constructor's arguments are built,
        /// before the instance exists. It asks LogManager on every access.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<GattController>();

        public IGattProtocol GattProtocol { get; }

        /// <summary>
        /// ValidateAll runs as the first base-constructor argument, so a null argument throws
        /// before BaseController does any work.
        /// </summary>
        public GattController(IConnectionInfo connectionInfo, Communication.Base.ATT.IAttController attController, IGattEntityFactory gattFactory)
            : base(ValidateAll(connectionInfo, attController, gattFactory), connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException(nameof(connectionInfo));
            }

            this.GattFactory = gattFactory ?? throw new ArgumentNullException(nameof(gattFactory));
        
            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", nameof(GattController), connectionInfo.ConnectionHandle);
            // Every forwarding method below goes through this one protocol instance, which shares
            // the ATT controller passed in here.
            this.GattProtocol = new GattProtocol(attController, gattFactory);

            _services = new List<IService>(10);
        }

        /// <summary>
        /// Throws ArgumentNullException for the first null argument, checked in parameter order. It
        /// returns the logger only so that the check can run inside the base-constructor call.
        /// </summary>
        private static ILogger ValidateAll(IConnectionInfo connectionInfo, Communication.Base.ATT.IAttController attController, IGattEntityFactory gattFactory)
        {
            if(connectionInfo == null) throw new ArgumentNullException(nameof(connectionInfo));
            if(attController == null) throw new ArgumentNullException(nameof(attController));
            if(gattFactory == null) throw new ArgumentNullException(nameof(gattFactory));

            return Logger;
        } 

        public virtual async Task<IEnumerable<IService>> DiscoverAllServicesAsync(CancellationToken cancellationToken)
        {
            LogApiCall("DiscoverAllPrimaryServices()");
            var services = await this.GattProtocol.DiscoverAllPrimaryServicesAsync(cancellationToken).ConfigureAwait(false);

            // Materializes the protocol result once and stores it in place of the old cache,
            // dropping any services added by earlier specific discoveries.
            return _services = services.ToList();
        }

        public void ForgetAllServices()
        {
            LogApiCall(nameof(ForgetAllServices) + "()");
            // Affects only the local cache; nothing is sent over the connection.
            _services.Clear();
        }

        public virtual async Task<IEnumerable<IService>> DiscoverSpecificServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery,
            CancellationToken cancellationToken)
        {
            LogApiCall("DiscoverSpecificService({0}, {1})", serviceUuid, exitOnFirstDiscovery);

            // ToList enumerates the result once, so the cache and the caller get the same items.
            // Nothing checks for duplicates, so discovering the same UUID twice adds its services
            // twice.
            var services = (await this.GattProtocol.DiscoverSpecificPrimaryServiceAsync(serviceUuid, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false)).ToList();
            _services.AddRange(services);

            return services;
        }

        public virtual async Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(IService service, bool exitOnFirstDiscovery,
            CancellationToken cancellationToken)
        {
            // Checked here so the protocol never receives a null service.
            if(service == null) throw new ArgumentNullException(nameof(service));

            LogApiCall("DiscoverIncludedServices({0}, {1})", service, exitOnFirstDiscovery);

            return await this.GattProtocol.DiscoverIncludedServicesAsync(service, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<IService>> FindAllIncludedServicesAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("DiscoverAllIncludedServicesAsync()");

            // Searches handles 1 through 0xFFFF, the whole attribute range above the reserved
            // handle 0, and never stops early. The result is not added to the service cache.
            return await this.GattProtocol.DiscoverIncludedServicesAsync(new AttributeHandle((ushort)1), new AttributeHandle((ushort)0xFFFF), false, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Only the given handle range is passed on; startHandle and endHandle are not checked
        /// against each other here.
        /// </summary>
        public virtual async Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(AttributeHandle startHandle,
            AttributeHandle endHandle, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(DiscoverAllCharacteristicsAsync)}(startHandle: {{0}}, endHandle: {{1}})", startHandle, endHandle);
            return await this.GattProtocol.DiscoverAllCharacteristicsAsync(startHandle, endHandle, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsUuidAsync(AttributeHandle startHandle,
            AttributeHandle endHandle, Uuid uuid, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(DiscoverAllCharacteristicsAsync)}(startHandle: {{0}}, endHandle: {{1}}, uuid: {{2}})", startHandle, endHandle, uuid);
            return await this.GattProtocol.DiscoverCharacteristicsUuidAsync(startHandle, endHandle, uuid, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike most methods here this one is not virtual, and it is the only characteristic
        /// discovery that rejects a null UUID before calling the protocol.
        /// </summary>
        public async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsDirectAsync(Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
        {
            if (characteristicsUuid == null) throw new ArgumentNullException(nameof(characteristicsUuid));
            LogApiCall("DiscoverCharacteristicsDirect({0}, {1})", characteristicsUuid, exitOnFirstDiscovery);

            return await this.GattProtocol.DiscoverCharacteristicsDirectAsync(characteristicsUuid, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<IDescriptor>> DiscoverAllDescriptorsAsync(AttributeHandle startHandle, AttributeHandle endHandle,
            CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(DiscoverAllDescriptorsAsync)}(startHandle: {{0}}, endHandle: {{1}})", startHandle, endHandle);
            return await this.GattProtocol.DiscoverAllDescriptorsAsync(startHandle, endHandle, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the raw value bytes from the protocol unchanged. This controller does no
        /// decoding.
        /// </summary>
        public virtual async Task<byte[]> ReadCharacteristicsValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadCharacteristicsValueAsync)}(valueHandle: {{0}})", valueHandle);
            return await this.GattProtocol.ReadCharacteristicsValueAsync(valueHandle, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the handle and value pairs that the protocol collects for every characteristic
        /// matching the UUID within the range.
        /// </summary>
        public virtual async Task<Communication.Base.ATT.HandleDataList> ReadCharacteristicsValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle,
            Uuid characteristicsUuid, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadCharacteristicsValueByUuidAsync)}(startHandle: {{0}}, endHandle: {{1}}, uuid: {{2}})", startHandle, endHandle,
                characteristicsUuid);
            return await
                this.GattProtocol.ReadCharacteristicsValueByUuidAsync(startHandle, endHandle, characteristicsUuid, cancellationToken)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// The offset is passed through without any range check, so reading starts from that byte
        /// position.
        /// </summary>
        public virtual async Task<byte[]> ReadCharacteristicsLongValueAsync(AttributeHandle valueHandle, int offset, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadCharacteristicsLongValueAsync)}(valueHandle: {{0}}, offset: {{1}})", valueHandle, offset);
            return await this.GattProtocol.ReadCharacteristicsLongValueAsync(valueHandle, offset, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The token comes first because a params array must be the last parameter, and the handles
        /// go to the protocol exactly as given.
        /// </summary>
        public virtual async Task<byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken,
            params AttributeHandle[] attributeHandles)
        {
            Logger.Debug($"{nameof(ReadMultipleCharacteristicValuesAsync)}()");
            return await this.GattProtocol.ReadMultipleCharacteristicValuesAsync(cancellationToken, attributeHandles).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the handles as an enumerable rather than params, so the token can keep its usual
        /// last position.
        /// </summary>
        public virtual async Task<Communication.Base.ATT.Response.ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<AttributeHandle> attributeHandles, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadMultipleVariableCharacteristicValuesAsync)}()");
            return await this.GattProtocol.ReadMultipleVariableCharacteristicValuesAsync(attributeHandles, cancellationToken).ConfigureAwait(false);
        }


        public virtual async Task<byte[]> ReadDescriptorValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadDescriptorValueAsync)}(valueHandle: {{0}})", valueHandle);
            return await this.GattProtocol.ReadDescriptorValueAsync(valueHandle, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pass-through as the characteristic long read, applied to a descriptor handle.
        /// </summary>
        public virtual async Task<byte[]> ReadDescriptorLongValueAsync(AttributeHandle valueHandle, int offset, CancellationToken cancellationToken)
        {
            Logger.Debug($"{nameof(ReadDescriptorLongValueAsync)}(valueHandle: {{0}} offset: {{1}})", valueHandle, offset);
            return await this.GattProtocol.ReadDescriptorLongValueAsync(valueHandle, offset, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Does work only when called with disposing true on the first call. A false call does
        /// nothing, because this class holds only a managed list.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _services.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after the disposing pass so that a derived type with a finalizer does not run
            // its cleanup a second time.
            GC.SuppressFinalize(this);
        }
    }
}
