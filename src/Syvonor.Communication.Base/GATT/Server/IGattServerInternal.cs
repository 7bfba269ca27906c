using Syvonor.ATT;
using Syvonor.Communication.Base.ATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Server;
using System;
using System.Collections.Generic;

namespace Syvonor.Communication.Base.GATT.Server
{

    /// <summary>
    /// Interface for GattServer internal operation
    /// </summary>
    public interface IGattServerInternal : IDisposable
    {
        /// <summary>
        /// Initialize the corresponding ATT layer to communicate with.
        /// </summary>
        void InitAttLayer(IAttLayer attLayer);

        /// <summary>
        /// Prepare a query response telegram.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="connectionHandle">The corresponding connection.</param>
        /// <param name="attMtuSize">Negotiated MTU size</param>
        bool Query(byte[] request, ConnectionHandle connectionHandle, UInt16 attMtuSize);

        /// <summary>
        /// Internal query the underlaying service database contains an attribute, attribute value, or group of attributes.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="connectionHandle">The corresponding connection.</param>
        /// <param name="attMtuSize">Negotiated MTU size</param>
        QueryResponse InternalQuery(byte[] request, ConnectionHandle connectionHandle, UInt16 attMtuSize);

        /// <summary>
        /// Gets the attributes from a attribute handle database according to the UUID.
        /// </summary>
        /// <param name="startHandle">Start handle of attribute handle.</param>
        /// <param name="endHandle">End handle of attribute handle.</param>
        /// <param name="uuid">UUID of the attribute.</param>
        List<GattEntry> GetAttributes(UInt16 startHandle, UInt16 endHandle, Uuid uuid);

        /// <summary>
        /// Check whether the security requirement of a GATT Entry is fulfilled by the connection.
        /// </summary>
        /// <param name="entry">The GATT entry to check</param>
        /// <param name="connection">The connection to check it against</param>
        AttErrorCode CheckAuthentication(GattEntry entry, IConnection connection);

        /// <summary>
        /// Check whether the security requirement of a GATT Entry is fulfilled by the connection.
        /// </summary>
        /// <param name="entry">The GATT entry to check</param>
        /// <param name="connection">The connection to check it against</param>
        AttErrorCode CheckKeySize(GattEntry entry, IConnection connection);

        /// <summary>
        /// Called when a new device is connected. Called by SecurityManager.
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        /// <param name="bonded">If flag indication bonded or not.</param>
        void OnDeviceConnected(ConnectionHandle connectionHandle, bool bonded);

        /// <summary>
        /// Called when a new device is disconnected. Called by SecurityManager.
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        void OnDeviceDisconnected(ConnectionHandle connectionHandle);
    }
}
