/*
 * Contract for the component that exchanges HCI commands, data and events with a device. Commands
 * go out as an opcode plus packed bytes, optionally tied to a connection handle, and complete as a
 * typed SendResult. Pending commands can be cancelled one at a time or all together for a
 * connection. The reader is started and stopped explicitly, and the free command buffer count can
 * be read and reset.
 */
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.HCI.Manager;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI
{
    public interface ICommunicator : IDisposable
    {
        IEventInterceptor EventInterceptor { get; set; }
        IDevice Device { get; }
        int FreeCommandBuffers { get; }
        IHciEvents HciEvents { get; }
        bool IsReaderRunning { get; }
        void ResetFreeCommandBuffers();

        void SetL2CapReceiver(IL2CapReceiver l2CapReceiver);
        void SetSupportedCommands(ISupportedCommands supportedCommands);

        Task<SendResult<T>> SendCommandAsync<T>(CommandOpcode opcode, byte[] data, CancellationToken cancellationToken, TimeSpan? timeout = null)
            where T : CommandResponseBase;

        /// <summary>
        /// Unlike the first overload, this one binds the command to a connection handle value and
        /// carries an extraInfo string.
        /// </summary>
        Task<SendResult<T>> SendCommandAsync<T>(CommandOpcode opcode, byte[] data, int connectionHandleValue, CancellationToken cancellationToken, TimeSpan? timeout = null, string extraInfo = null)
            where T : CommandResponseBase;

        PendingCommand PrepareSecondaryResponse(CommandOpcode commandOpcode, int connectionHandleValue);
        void SendData(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1);
        Task SendDataAsync(ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1);
        byte[] SendSecurityManagerCommand(byte[] command, TimeSpan timeout);

        void CancelCommand(CommandOpcode opcode, int connectionHandleValue, CommandResponseBase response);
        /// <summary>
        /// Cancels every pending command on one connection, handing over a single HCI error code
        /// for all of them.
        /// </summary>
        void CancelAllCommandsForConnection(int connectionHandleValue, byte hciErrorCode);

        bool StartReader();
        bool StopReader();
    }
}
