using Syvonor.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.GATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// Central device ATT controller functionality interface.
    /// The Controller will be used for all outgoing traffic towards the master device.
    /// It will be created a single object on connection establishment and destroyed on disconnection.
    /// 
    /// The Controller will be disposed on connection termination.
    /// 
    /// The device specific role may be Client in the sense that it will trigger Read and Write requests
    /// or it may be Server where it handle incoming Read and Write requests
    /// </summary>
    public interface IAttController : IController, IDisposable
    {
        /// <summary>
        /// Gets handle associated with the underlying ATT connection.
        /// </summary>
        ConnectionHandle ConnectionHandle { get; }

        /// <summary>
        /// Gets the current connection status.
        /// </summary>
        ConnectionState ConnectionState { get; }

        /// <summary>
        /// Obtain the default callback for respinding to indication messages, if unhandled they will
        /// either be discarded or disconnect is called.
        /// </summary>
        ServerInitiatedCallback DefaultIndicationHandler { get; }

        /// <summary>
        /// Notifies that a notification message has been received from the underlying ATT connection.
        /// </summary>
        event AsyncEventHandler<ServerInitiatedEventArgs> OnNotification;

        /// <summary>
        /// Notifies that an indication message has been received from the underlying ATT connection.
        /// </summary>
        event AsyncEventHandler<ServerInitiatedEventArgs> OnIndication;

        /// <summary>
        /// Notifies that the MTU size has been changed.
        /// </summary>
        event AsyncEventHandler<MtuSizeChangedEventArgs> OnMtuSizeChange;

        /// <summary>
        /// Gets the current MTU size.
        /// </summary>
        ushort MtuSize { get; }

        /// <summary>
        /// Request to negotiate the MTU size with the slave device asynchronously.
        /// </summary>
        /// <param name="mtuSize">The requested MTU size to be used for the connection.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<UInt16> NegotiateMTUSizeAsync(UInt16 mtuSize = 512, CancellationToken cancellationToken = default(CancellationToken));

        #region ATT requests

        /// <summary>
        /// Request to exchange MTU size with the slave device asynchronously.
        /// </summary>
        /// <param name="requestedMtuSize">The requested MTU size to be used.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ExchangeMTUResponse> ExchangeMtuRequestAsync(UInt16 requestedMtuSize, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="startHandle">The attribute handle where to start reading from.</param>
        /// <param name="endHandle">The attribute handle where where to stop reading.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<FindInformationResponse> FindInformationRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// This method will call FindInformationRequestAsync repeatedly until all values have been obtained.
        /// </summary>
        /// <param name="startHandle">The attribute handle where to start reading from.</param>
        /// <param name="endHandle">The attribute handle where where to stop reading.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<FindInformationResponse> FindInformationRequestAllAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken);
        
        /// <summary>
        /// Request to read attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="startHandle">The attribute handle where to start reading from.</param>
        /// <param name="endHandle">The attribute handle where where to stop reading.</param>
        /// <param name="attributeType">The actual type of attributes to be read from the slave device.</param>
        /// <param name="value">The value to be matched</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<FindByTypeResponse> FindByTypeValueRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType, byte[] value, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read an attribute from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to be read.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ReadResponse> ReadRequestAsync(AttributeHandle attributeHandle, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="startHandle">The attribute handle where to start reading from.</param>
        /// <param name="endHandle">The attribute handle where where to stop reading.</param>
        /// <param name="attributeType">The actual type of the attribute to be read from the slave device.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ReadByTypeResponse> ReadByTypeRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read group attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="startHandle">The attribute handle where to start reading from.</param>
        /// <param name="endHandle">The attribute handle where where to stop reading.</param>
        /// <param name="attributeGroupType">The actual type of the group attribute to be read from the slave device.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ReadByGroupTypeResponse> ReadByGroupTypeRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeGroupType, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read an attribute starting and the given offset from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to be read.</param>
        /// <param name="offset">The offset where to start reading.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ReadResponse> ReadBlobRequestAsync(AttributeHandle attributeHandle, int offset, CancellationToken cancellationToken);

        /// <summary>
        /// Request to read multiple attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <param name="attributeHandles">An array of all attributes to be read from the slave device.</param>
        /// <returns></returns>
        Task<ReadResponse> ReadMultipleRequestAsync(CancellationToken cancellationToken, params AttributeHandle[] attributeHandles);

        /// <summary>
        /// Request to read multiple attributes from the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data arrives.
        /// The resulting value will also include the attribute handles.
        /// </summary>
        /// <param name="attributeHandles">An enumerable of all attributes to be read from the slave device.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ReadMultipleVariableResponse> ReadMultipleVariableRequestAsync(IEnumerable<AttributeHandle> attributeHandles, CancellationToken cancellationToken);

        /// <summary>
        /// Request to write a value to an attribute in the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// The slave device will acknowledge the write and respond.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<WriteResponse> WriteRequestAsync(AttributeHandle attributeHandle, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Request to write a value to an attribute in the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// There will be no acknowledgement of the write from the slave device.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task WriteCommandAsync(AttributeHandle attributeHandle, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Request to write a value to an attribute in the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// There will be no acknowledgement of the write from the slave device.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="signature">The authenticated signature of the attribute and command values.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task WriteSignedCommandAsync(AttributeHandle attributeHandle, byte[] data, byte[] signature, CancellationToken cancellationToken);

        /// <summary>
        /// Request to write a value with an offset to an attribute in the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// The slave device will acknowledge the write and respond.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="offset">The offset where to write the data.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<PrepareWriteResponse> PrepareWriteRequestAsync(AttributeHandle attributeHandle, ushort offset, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Request to execute all queued prepared write operations asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// The slave device will acknowledge the write and respond.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ExecuteWriteResponse> ExecuteWriteRequestAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Request to cancel the latest attribute write operations asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<CancelPrepareWriteResponse> CancelPrepareWriteRequestAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Request to unreliable write long value to an attribute in the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// The slave device will acknowledge the write and respond.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ExecuteWriteResponse> BulkWriteRequestAsync(AttributeHandle attributeHandle, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Request to reliable write long value with an offset to the slave device asynchronously.
        /// Execution of asynchronous task will be deferred until data has been written to the device.
        /// The slave device will acknowledge the write and respond.
        /// </summary>
        /// <param name="attributeHandle">The attribute handle to write to.</param>
        /// <param name="offset">The offset where to write the value.</param>
        /// <param name="data">The data to be written.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<ExecuteWriteResponse> BulkWriteReliableRequestAsync(AttributeHandle attributeHandle, ushort offset, byte[] data, CancellationToken cancellationToken);

        #endregion

        #region ATT Command handling

        /// <summary>
        /// Handles server initiated MTU size exchange request asynchronously.
        /// Execution of asynchronous task will be deferred until data has been requested or received from the device.
        /// This method is the counterpart to the 'ExchangeMtuRequestAsync'.
        /// </summary>
        /// <param name="packet">The request packet obtained.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<byte[]> SlaveInitiatedExchangeMtuSizeAsync(byte[] packet, CancellationToken cancellationToken);

        /// <summary>
        /// Handle server initiated indications and notifications requests asynchronously.
        /// Execution of asynchronous task will be deferred until data has been obtained from the device.
        /// </summary>
        /// <param name="opcode">The request opcode to be processed.</param>
        /// <param name="packet">The actual packet obtained.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task HandleServerInitiatedCommandsAsync(RequestCommandOpcode opcode, byte[] packet, CancellationToken cancellationToken);

        /// <summary>
        /// Issues a read long on a characteristics or descriptor with more value bytes than MTU - 1. Asynchronous task.
        /// </summary>
        /// <param name="valueHandle">The characteristic value handle.</param>
        /// <param name="startOffset">The start offset in the value to read from.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task<byte[]> ReadLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken);
            #endregion

        /// <summary>
        /// Obtain a AttResponseHandler based on corresponding ResponseOpCode
        /// </summary>
        /// <param name="opcode">Opcode to use for request processing</param>
        /// <returns></returns>
        AttResponseHandler GetResponseHandler(ResponseOpcode opcode);
    }
}
