/*
 * Contract for one credit-based channel to a device. It exposes the peer's PSM and size limits
 * alongside the local SDU and PDU sizes and the send and receive credit counts. Callers can write
 * data, grant credits to the peer and close the channel. Incoming data and new credits reach the
 * caller through the settable delegate properties, and disconnection through an event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;

#nullable enable

namespace Syvonor.CPD.Device.COC
{
    /// <summary>
    /// A connection oriented (L2CAP credit based) channel to a device.
    /// </summary>
    public interface ICoChannel
    {
        IBleDevice Device { get; }

        ushort SlavePsm { get; }

        ushort SlaveMaxSduSize { get; }

        ushort SlaveMaxPduSize { get; }

        int AvailableCredits { get; }

        int AvailableReceiveCredits { get; }

        int SduSize { get; }

        int PduSize { get; }

        event AsyncEventHandler<CoChannelDisconnectEventArgs>? OnDisconnected;

        CoCDataReceivedDelegate? OnCocDataReceived { get; set; }

        CoCCreditsAvailableDelegate? OnCreditsAvailable { get; set; }

        /// <summary>
        /// data is a params array, so the token comes first and the bytes can be passed inline
        /// after it.
        /// </summary>
        Task WriteAsync(CancellationToken cancellationToken = default, params byte[] data);

        Task WriteAsync(TimeSpan timeout, CancellationToken cancellationToken = default, params byte[] data);

        /// <summary>
        /// credits is a ushort, so one call grants at most 65535, the same as
        /// CoCConsts.MaxAllowedCredits.
        /// </summary>
        Task AddCreditsAsync(ushort credits, CancellationToken cancellationToken = default);

        Task CloseAsync(CancellationToken cancellationToken = default);

        Task CloseAsync(TimeSpan timeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike the other members, these overloads block the calling thread instead of returning
        /// a task.
        /// </summary>
        bool WaitForAvailableCredits(TimeSpan timeout);

        bool WaitForAvailableCredits(int timeoutMs);

        bool WaitForAvailableCredits(TimeSpan timeout, CancellationToken token);
    }
}
