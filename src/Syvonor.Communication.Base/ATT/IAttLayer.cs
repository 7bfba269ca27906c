using Syvonor.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.GATT;
using Syvonor.Core.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// ATT layer interface used by AttController instances.
    /// </summary>
    public interface IAttLayer
    {
        /// <summary>
        /// Gets or sets the default indication handler for a AttController instance.
        /// </summary>
        ServerInitiatedCallback DefaultIndicationHandler { get; set; }

        /// <summary>
        /// Sends an Att command to the connected device.
        /// </summary>
        /// <typeparam name="T">The response type to be returned.</typeparam>
        /// <param name="responseOpcode">The response opcode expected.</param>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <param name="data">The request data to be sent.</param>
        /// <param name="attributeHandle">Expect a event attribute handle</param>
        /// <returns>The response data received.</returns>
        T SendAttCommand<T>(ResponseOpcode responseOpcode, ConnectionHandle connectionHandle, byte[] data, AttributeHandle? attributeHandle = null) where T : AttResponseBase;

        /// <summary>
        /// Sends an Att command to the connected device asynchronously.
        /// </summary>
        /// <typeparam name="T">The response type to be returned.</typeparam>
        /// <param name="responseOpcode">The response opcode expected.</param>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <param name="data">The request data to be sent.</param>
        /// <param name="attributeHandle">Expect a event attribute handle</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns>The response data received.</returns>
        Task<T> SendAttCommandAsync<T>(ResponseOpcode responseOpcode, ConnectionHandle connectionHandle,
            byte[] data, AttributeHandle? attributeHandle = null, CancellationToken cancellationToken = default(CancellationToken)) where T : AttResponseBase;

        /// <summary>
        /// Sends an Att command to the connected device without receiving a response.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <param name="data">The request data to be sent.</param>
        void SendAttCommandNoResponse(ConnectionHandle connectionHandle, byte[] data);

        /// <summary>
        /// Sends an Att command to the connected device without receiving a response asynchronously.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <param name="data">The request data to be sent.</param>
        /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
        /// <returns></returns>
        Task SendAttCommandNoResponseAsync(ConnectionHandle connectionHandle, byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the current send que count.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <returns></returns>
        int GetSendQueueSize(ConnectionHandle connectionHandle);
        
        /// <summary>
        /// Add additional mappings between ATT protocol error codes and attException response exceptions.
        /// </summary>
        /// <param name="errorCode">Error code to add for.</param>
        /// <param name="attException">Mapping response exception.</param>
        void AddAttErrorException(AttErrorCode errorCode, MapAndGetAttException attException);

        /// <summary>
        /// Check if a given connection is activated or not.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        /// <returns>true if activated connection.</returns>
        bool IsActivatedConnection(ConnectionHandle connectionHandle);

        /// <summary>
        /// Activate a ATT input layer.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        void ActivateAttInput(ConnectionHandle connectionHandle);

        /// <summary>
        /// Deactivate a ATT input layer.
        /// </summary>
        /// <param name="connectionHandle">The connection handle that identify the underlying connection.</param>
        void DeactivateAttInput(ConnectionHandle connectionHandle);
    }
}
