using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.GATT
{
    /// <summary>
    /// Really simple GATT controller interface for basic GATT functionality.
    /// Look in the 'IGattControllerEx' for a more advanced GATT controller interface for more specialized functionality.
    /// </summary>
    public interface IGattController : IController, IDisposable
    {
        /// <summary>
        /// Gets handle associated with the underlying ATT connection.
        /// </summary>
        ConnectionHandle ConnectionHandle { get; }

        #region Discovery

        /// <summary>
        /// Discovers all services available on the device asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverAllServicesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Forget all previous discovered GATT services.
        /// </summary>
        void ForgetAllServices();

        /// <summary>
        /// Discovers a service from a given service UUID asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="serviceUuid">The service uuid to discover</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverSpecificServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers included services from a given service asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="service">The service to discover services from.</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(IService service, bool exitOnFirstDiscovery, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers included services asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> FindAllIncludedServicesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers all characteristics asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discover all characteristics with uuid, asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="uuid">The uuid of the characteristics to discover</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid uuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers all characteristics asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="characteristicsUuid">The uuid of the characteristics to discover</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsDirectAsync(Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken = default);

        /// <summary>
        /// Discovers all descriptors asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IDescriptor>> DiscoverAllDescriptorsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken = default);

        #endregion Discovery

        #region Read & Write Operations

        /// <summary>
        /// Reads a characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadCharacteristicsValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads a characteristics value using its characteristic value uuid, asynchronously.
        /// </summary>
        /// <param name="startHandle">The value attribute handle to read from.</param>
        /// <param name="endHandle">Value length, or partial read if not full value.</param>
        /// <param name="characteristicsUuid">The uuid of the characteristics value to read.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<HandleDataList> ReadCharacteristicsValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid characteristicsUuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads long characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="offset">Start offset to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadCharacteristicsLongValueAsync(AttributeHandle valueHandle, int offset, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads values of multiple characteristics asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <param name="attributeHandles">The characteristics to be read and returned in a byte array.</param>
        Task<byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken = default, params AttributeHandle[] attributeHandles);

        /// <summary>
        /// Reads values of multiple characteristics asynchronously.
        /// </summary>
        /// <param name="attributeHandles">The characteristics to be read and returned as an array of key-value pairs.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<AttributeHandle> attributeHandles, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads a descriptors value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadDescriptorValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads long characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="offset">Start offset to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadDescriptorLongValueAsync(AttributeHandle valueHandle, int offset, CancellationToken cancellationToken = default);

        #endregion Read & Write Operations
    }

    /// <summary>
    /// Extended version of basic GATT client handling.
    /// Contains extended properties and services.
    /// Since controllers handle communication with remote devices that support access,
    /// they can also in some cases communication with a GATT server.
    /// This interface contains some advanced elements like handling indications and notifications.
    /// It will be created a single object on connection establishment and destroyed on disconnection.
    /// 
    /// The Controller will be disposed on connection termination.
    /// </summary>
    public interface IGattControllerEx : IGattController, IDisposable
    {
        /// <summary>
        /// Access 'IGattProtocol' for more advanced gatt services.
        /// </summary>
        IGattProtocol GattProtocol { get; }
    }

    /// <summary>
    /// Gatt protocol interface.
    /// </summary>
    public interface IGattProtocol
    {
        /// <summary>
        /// Gets handle associated with the underlying ATT connection.
        /// </summary>
        ConnectionHandle ConnectionHandle { get; }

        /// <summary>
        /// Gets handle associated with the underlying ATT controller instance.
        /// </summary>
        IAttController AttController { get; }

        #region Discovery

        /// <summary>
        /// Discovers all primary services available on the device asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverAllPrimaryServicesAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Discovers all secondary services available on the device asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverAllSecondaryServicesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Discovers a service from a given service UUID asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="serviceUuid">The service uuid to discover</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverSpecificPrimaryServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken);
        
        /// <summary>
        /// Discovers a service from a given service UUID asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="serviceUuid">The service uuid to discover</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverSpecificSecondaryServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers included services from a given service asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="service">The service to discover services from.</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(IService service, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers included services asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start service attribute handle to discover from.</param>
        /// <param name="endHandle">End service attribute handle to discover to.</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(AttributeHandle startHandle, AttributeHandle endHandle, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all characteristics belonging to a service asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="service">Service to discover characteristics for.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(IService service, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all characteristics asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Discover all characteristics with uuid, asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="uuid">The uuid of the characteristics to discover</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid uuid, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all characteristics from a service filtered by characteristic uuid asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="service">The service to discover the characteristic from.</param>
        /// <param name="characteristicsUuid">The characteristics uuid to filter specific characteristics from.</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first matching 'characteristicsUuid' is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverSpecificCharacteristicsAsync(IService service, Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all characteristics descriptors from a characteristic asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="characteristic">The characteristic to discover descriptors for.</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first matching a descriptor is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IDescriptor>> DiscoverCharacteristicDescriptorsAsync(ICharacteristic characteristic, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all characteristics asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="characteristicsUuid">The uuid of the characteristics to discover</param>
        /// <param name="exitOnFirstDiscovery">If true, discovery will end when first service is discovered.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsDirectAsync(Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken);

        /// <summary>
        /// Discovers all descriptors asynchronously.
        /// Returns an empty collection if fail.
        /// </summary>
        /// <param name="startHandle">Start attribute handle to discover from.</param>
        /// <param name="endHandle">End attribute handle to discover to.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<IEnumerable<IDescriptor>> DiscoverAllDescriptorsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken);

        #endregion Discovery

        #region Read & Write Operations

        /// <summary>
        /// Reads a characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadCharacteristicsValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Reads a characteristics value using its characteristic value uuid, asynchronously.
        /// </summary>
        /// <param name="characteristicsUuid">The uuid of the characteristics value to read.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<HandleDataPair> ReadCharacteristicsValueByUuidAsync(Uuid characteristicsUuid, CancellationToken cancellationToken);

        /// <summary>
        /// Reads a characteristics value using its service and its characteristic value uuid, asynchronously.
        /// </summary>
        /// <param name="service">The service to search the characteristic in.</param>
        /// <param name="characteristicsUuid">The uuid of the characteristics value to read.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<HandleDataList> ReadServiceCharacteristicsValueByUuidAsync(IService service, Uuid characteristicsUuid, CancellationToken cancellationToken);

        /// <summary>
        /// Reads a characteristics value using its start attribute handle, and its end and characteristic value uuid, asynchronously.
        /// </summary>
        /// <param name="startHandle">The value attribute handle to read from.</param>
        /// <param name="endHandle">Value length, or partial read if not full value.</param>
        /// <param name="characteristicsUuid">The uuid of the characteristics value to read.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<HandleDataList> ReadCharacteristicsValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid characteristicsUuid, CancellationToken cancellationToken);

        /// <summary>
        /// Reads long characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="startOffset">Start offset to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadCharacteristicsLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken);

        /// <summary>
        /// Reads values of multiple characteristics asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <param name="attributeHandles">The characteristics to be read and returned in a byte array.</param>
        Task<byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken, params AttributeHandle[] attributeHandles);

        /// <summary>
        /// Reads values of multiple characteristics asynchronously.
        /// </summary>
        /// <param name="attributeHandles">The characteristics to be read and returned as an array of key-value pairs.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task<ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<AttributeHandle> attributeHandles, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a characteristics value using value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteCharacteristicValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a characteristics value using value attribute handle and not await response asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteCharacteristicValueNoResponseAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a long characteristics value using value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteCharacteristicLongValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a reliable long characteristic value using value attribute handle asynchronously.
        /// The execution is guaranteed to be atomic.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="offset">Start offset to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteReliableCharacteristicValueAsync(AttributeHandle valueHandle, ushort offset, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Reads a descriptors value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadDescriptorValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Reads long characteristics value using its value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The value attribute handle to read from.</param>
        /// <param name="startOffset">Start offset to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <return>The byte array value.</return>
        Task<byte[]> ReadDescriptorLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a descriptors value using value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteDescriptorValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a long descriptors value using value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteDescriptorLongValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a descriptors value using value attribute handle asynchronously without awaiting the response.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteDescriptorValueNoResponseAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Writes a prepared long value using value attribute handle asynchronously.
        /// </summary>
        /// <param name="valueHandle">The attribute handle to write to.</param>
        /// <param name="offset">Start offset to write to.</param>
        /// <param name="value">The value to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        Task WriteLongValueAsync(AttributeHandle valueHandle, ushort offset, byte[] value, CancellationToken cancellationToken);

        #endregion Read & Write Operations
    }
}
