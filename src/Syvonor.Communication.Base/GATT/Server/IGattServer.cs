using Syvonor.Core.Domain;
using Syvonor.GATT.Domain;
using Syvonor.GATT.Server;
using System;
using System.Collections.Generic;
using System.IO;

namespace Syvonor.Communication.Base.GATT.Server
{
    /// <summary>
    /// Callback function when a device has connected.
    /// </summary>
    /// <param name="connectionHandle">= the specific connection handle.</param>
    /// <param name="bonded">= if the connection has been bonded or not.</param>
    public delegate void ConnectedDeviceCallback(ConnectionHandle connectionHandle, bool bonded);

    /// <summary>
    /// Interface for the GattServer
    /// </summary>
    public interface IGattServer : IDisposable
    {
        /// <summary>
        /// Event raised if a timeout occur.
        /// </summary>
        event EventHandler<AttTimeoutEventArgs> OnAttTimeout;

        /// <summary>
        /// Add a service to the GattServer.
        /// </summary>
        /// <param name="service">The service to add.</param>
        void AddService(IService service);

        /// <summary>
        /// Remove a service from the GattServer.
        /// </summary>
        /// <param name="service">The service to remove.</param>
        void RemoveService(IService service);

        /// <summary>
        /// Starts a GattServer.
        /// </summary>
        /// <param name="attributeAccess">The attribute access which gives access to the underlying ATT layer.</param>
        void StartServer(IAttributeAccess attributeAccess);

        /// <summary>
        /// Load database from file.
        /// </summary>
        /// <param name="filename">The filename of the database to load.</param>
        void LoadDatabase(StreamReader filename);

        /// <summary>
        /// Send an indication to the given connectionHandle
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        /// <param name="characteristic">The characteristic to send an indication from see handle.</param>
        /// <param name="cb">The callback which is called with the result of the confirmation.</param>
        void SendIndication(ConnectionHandle connectionHandle, ICharacteristic characteristic, IndicationConfirmedCallback cb);

        /// <summary>
        /// Send an notification to the given connectionHandle
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        /// <param name="characteristic">The characteristic to send an notification from see handle.</param>
        /// <param name="cb">The callback which is called with the result of the confirmation.</param>
        void SendNotification(ConnectionHandle connectionHandle, ICharacteristic characteristic, NotificationSentCallback cb);

        /// <summary>
        /// Send an notification to the given connectionHandle
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        /// <param name="attributeHandle">The handle used to specify where data came from.</param>
        /// <param name="data">The data to send.</param>
        /// <param name="cb">The callback which is called with the result of the confirmation.</param>
        void SendNotification(ConnectionHandle connectionHandle, AttributeHandle attributeHandle, byte[] data, NotificationSentCallback cb);

        /// <summary>
        /// Send multiple notification to the given connectionHandle
        /// </summary>
        /// <param name="connectionHandle">The connection.</param>
        /// <param name="characteristics">The characteristics to send.</param>
        /// <param name="cb">The callback which is called with the result of the confirmation.</param>
        void SendMultipleNotification(ConnectionHandle connectionHandle, IEnumerable<ICharacteristic> characteristics, NotificationSentCallback cb);

        /// <summary>
        /// Releases the resources held by the GattServer.
        /// </summary>
        new void Dispose();
    }

    /// <summary>
    /// Callback when an indication have been received by the client.
    /// </summary>
    /// <param name="connectionHandle">The connection.</param>
    public delegate void IndicationConfirmedCallback(ConnectionHandle connectionHandle);

    /// <summary>
    /// Callback when a notification have been sent to the client.
    /// </summary>
    /// <param name="connectionHandle">The connection .</param>
    public delegate void NotificationSentCallback(ConnectionHandle connectionHandle);

    /// <summary>
    /// Callback when sending a att response message.
    /// </summary>
    /// <param name="connectionHandle">The connection.</param>
    /// <param name="data">The data to send</param>
    public delegate void SendAttResponseCallback(ConnectionHandle connectionHandle, byte[] data);

    /// <summary>
    /// Callback when sending an indication.
    /// </summary>
    /// <param name="connectionHandle">The connection.</param>
    /// <param name="data">The data to send</param>
    /// <param name="cb">The callback when the indication has been confirmed</param>
    public delegate void SendIndicationCallback(ConnectionHandle connectionHandle, byte[] data, IndicationConfirmedCallback cb);

    /// <summary>
    /// Callback when sending an notification.
    /// </summary>
    /// <param name="connectionHandle">The connection.</param>
    /// <param name="data">The data to send</param>
    public delegate void SendNotificationCallback(ConnectionHandle connectionHandle, byte[] data);

    /// <summary>
    /// Callback when processing an ATT request.
    /// </summary>
    /// <param name="connectionHandle">The connection.</param>
    /// <param name="data">The request data</param>
    /// <param name="attMtuSize">Negotiated MTU size</param>
    public delegate void ProcessAttRequestCallback(ConnectionHandle connectionHandle, byte[] data, UInt16 attMtuSize);

}
