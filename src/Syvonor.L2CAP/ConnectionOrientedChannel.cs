/*
 * Runs one LE credit-based L2CAP channel on a connection handle. Outgoing data is cut into
 * length-prefixed packets, and each packet uses one send credit from Destination. Each incoming
 * packet uses one receive credit from Source; it is checked against a two-byte SDU length header,
 * and each fragment is passed to OnDataReceived. Credit grants from the peer reach
 * OnLeFlowControlCreditHandlerAsync, which raises Destination.Credits under _creditSendLock and
 * wakes a sender waiting on _creditFlowEvent. Receive credits are guarded by _creditReceiveLock
 * and given back to the peer by AddReceiverCreditsAsync or after each packet. Disconnects by the
 * caller or the peer, and fatal size or credit errors, all go through DisconnectChannelAsync,
 * while Dispose detaches handlers and disposes both channels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.L2CAP.Signalling;
using Syvonor.L2CAP.Signalling.Handlers;
using Syvonor.Logging;

namespace Syvonor.L2CAP
{
    /// <summary>
    /// The channel is usable once the constructor finishes. After a disconnect or Dispose clears
    /// _valid, SendAsync and AddReceiverCreditsAsync throw through MustBeValid, and incoming data
    /// is ignored.
    /// </summary>
    internal sealed class ConnectionOrientedChannel : IConnectionOrientedChannel
    {
        #region Private readonly fields
        /// <summary>
        /// Delivers incoming packets to OnDataReceivedCallbackAsync; its CID is Source.Cid.
        /// </summary>
        private readonly IL2CapChannel _sourceChannel;
        /// <summary>
        /// The channel SendAsync writes packets to; its SDU and PDU sizes set the outgoing limits.
        /// </summary>
        private readonly IL2CapChannel _destinationChannel;
        private readonly Communication.Base.L2CAP.ConnectionOrientedChannelSettings _settings;

        private readonly ILeCreditBasedConnectionHandler _leCreditBasedConnectionHandler;
        private readonly IDisconnectionRequestHandler _disconnectionRequestHandler;

        private readonly ConnectionHandle _connectionHandle;

        /// <summary>
        /// Built from the destination channel's SDU and PDU sizes, so outgoing data is capped by
        /// and cut into the destination's limits.
        /// </summary>
        private readonly IDynamicDataPartitioner _dataPartitioner;

        /// <summary>
        /// Guards Destination.Credits, which GetOrWaitForCreditAsync spends and
        /// OnLeFlowControlCreditHandlerAsync refills.
        /// </summary>
        private readonly SemaphoreSlim _creditSendLock;
        /// <summary>
        /// Guards Source.Credits, which each received packet spends and which
        /// AddReceiverCreditsAsync or auto-crediting restore.
        /// </summary>
        private readonly SemaphoreSlim _creditReceiveLock;
        #endregion

        #region Private variables
        /// <summary>
        /// Set true only at the end of the constructor. DisconnectChannelAsync and Dispose clear it
        /// first, so late callbacks return early.
        /// </summary>
        private bool _valid;

        private bool _disposed;
        /// <summary>
        /// Non-null only while a SendAsync call runs. It is both the busy flag SendAsync checks and
        /// the signal that OnLeFlowControlCreditHandlerAsync sets when new send credits arrive.
        /// </summary>
        private IL2CapEvent _creditFlowEvent;
        #endregion

        #region Internal/Private Properties
        private static ILogger Logger => LogManager.GetLogger<ConnectionOrientedChannel>();
        #endregion

        #region Events
        /// <summary>
        /// Callback used for notifying when we received additional credits.
        /// </summary>
        public event AsyncEventHandler<DynamicChannelAdditionalCreditsEventArgs> OnAdditionalCredits;

        /// <summary>
        /// Callback used to notify the user when data is received.
        /// </summary>
        public event AsyncEventHandler<DynamicChannelDataReceivedEventArgs> OnDataReceived;

        /// <summary>
        /// Callback when the channel disconnects
        /// </summary>
        public event AsyncEventHandler<ConnectionOrientedChannelDisconnectEventArgs> OnDisconnected;
        #endregion
        
        /// <summary>
        /// Our receiving side: its Credits are what we have granted the peer, and ReceivedDataSize
        /// and TotalDataSize track the SDU being received.
        /// </summary>
        public DynamicChannelData Source { get; }
        /// <summary>
        /// The peer's receiving side: its Credits are what the peer has granted us, one used per
        /// packet sent.
        /// </summary>
        public DynamicChannelData Destination { get; }

        public ConnectionOrientedChannel(IL2CapSignalling l2CapSignalling,
                                         ConnectionHandle connectionHandle,
                                         IL2CapChannel sourceChannel,
                                         IL2CapChannel destinationChannel,
                                         ConnectionOrientedChannelSettings connectionOrientedChannelSettings,
                                         ushort sourceCredits,
                                         ushort destinationCredits)
        {
            // The signalling object is only used below to look up the two handlers, so it is
            // checked but not kept.
            if (l2CapSignalling == null)
            {
                throw new ArgumentNullException(nameof(l2CapSignalling));
            }

            _sourceChannel = sourceChannel ?? throw new ArgumentNullException(nameof(sourceChannel));
            _destinationChannel = destinationChannel ?? throw new ArgumentNullException(nameof(destinationChannel));
            // A null settings argument gives a default instance; otherwise a new instance is built
            // from the given one.
            _settings = connectionOrientedChannelSettings == null ? new ConnectionOrientedChannelSettings() : new ConnectionOrientedChannelSettings(connectionOrientedChannelSettings);

            Logger.Debug($"Initializing ConnectionOrientedChannel with settings:\r\n{_settings}");

            _connectionHandle = connectionHandle;

            _creditSendLock = new SemaphoreSlim(1, 1);
            _creditReceiveLock = new SemaphoreSlim(1, 1);

            // The partitioner throws ArgumentOutOfRangeException here if the destination's SDU or
            // PDU size is below 23.
            _dataPartitioner = new DynamicDataPartitioner(destinationChannel.MaxSduSize, destinationChannel.MaxPduSize);

            var destinationMaxPduSize = destinationChannel.MaxPduSize;
            var destinationMaxSduSize = destinationChannel.MaxSduSize;

            Source = new DynamicChannelData(sourceChannel, sourceCredits);
            Destination = new DynamicChannelData(destinationChannel, destinationMaxSduSize, destinationMaxPduSize, destinationCredits);

            // Hooked up before _valid is set, so data arriving during the rest of construction is
            // dropped by the callback's _valid check.
            _sourceChannel.OnDataReceivedCallback = OnDataReceivedCallbackAsync;

            _disconnectionRequestHandler = l2CapSignalling.GetSignallingHandler<IDisconnectionRequestHandler>(true);
            // Both callbacks compare CIDs from the event with this channel's before acting, and
            // Dispose removes both subscriptions.
            _disconnectionRequestHandler.OnDisconnectRequest += OnDisconnectRequestHandlerAsync;

            _leCreditBasedConnectionHandler = l2CapSignalling.GetSignallingHandler<ILeCreditBasedConnectionHandler>(true);
            _leCreditBasedConnectionHandler.OnLeFlowControlCredit += OnLeFlowControlCreditHandlerAsync;

            Logger.Debug($"Creating Dynamic Channel with SourceCid: {Source.Cid} and DestinationCid: {Destination.Cid}");
            Logger.Debug($"Connected Oriented Channel Settings in use: {_settings}");

            _valid = true;
        }

        /// <summary>
        /// Sends one SDU: it partitions the data, then for each packet takes one send credit,
        /// waiting for peer grants if none are left, and sends the packet. Example: 100 bytes with
        /// a 23-byte PDU size become 5 packets. With 3 credits the first 3 go at once, and the 4th
        /// waits until credits arrive or the timeout elapses.
        /// </summary>
        public async Task SendAsync(byte[] data, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // A second SendAsync while one is running fails here instead of mixing packets of two
            // SDUs.
            if (_creditFlowEvent != null)
            {
                throw new LeCreditBasedConnectionException("Send in progress");
            }

            MustBeValid();

            // A null timeout means the settings' CoCSendTimeout. The same value bounds each credit
            // wait and each packet's completion wait.
            timeout ??= _settings.CoCSendTimeout;

            ApiLoggingHelpers.LogApiCall(Logger, $"SendAsync({data.Length} bytes, timeout: {timeout})");

            // Partitioning runs before _creditFlowEvent is created. Too-large data therefore
            // throws LeCreditBasedConnectionDataSizeException with no state changed, and empty
            // data gives no packets, so nothing is sent.
            IList<byte[]> packets = _dataPartitioner.PartitionDataToSend(data);

            _creditFlowEvent = new L2CapEvent();

            L2CapEvent evt = null;

            try
            {
                foreach (var packet in packets)
                {
                    await GetOrWaitForCreditAsync(timeout.Value, cancellationToken).ConfigureAwait(false);

                    // When timeout's Ticks is -1, evt stays null, so no completion event is passed
                    // and the packet's send is not waited on.
                    if (timeout.Value.Ticks != -1)
                    {
                        evt = new L2CapEvent();
                    }

                    await _destinationChannel.SendAsync(_connectionHandle,
                                                        packet,
                                                        evt,
                                                        false,
                                                        Destination.PduSize,
                                                        cancellationToken).ConfigureAwait(false);

                    if (evt != null)
                    {
                        // On timeout the exception leaves evt set, and the finally block disposes
                        // it.
                        if (!await evt.WaitAsync(timeout.Value, cancellationToken).ConfigureAwait(false))
                        {
                            throw new L2CapWaitTimeoutException("Send timeout");
                        }

                        evt.Dispose();
                        evt = null;
                    }
                }
            }
            finally
            {
                // Clearing the field lets the next SendAsync start, whether this one finished,
                // timed out or was cancelled.
                _creditFlowEvent.Dispose();
                _creditFlowEvent = null;

                evt?.Dispose();
            }
        }

        /// <summary>
        /// Does nothing once the channel is invalid, so calls after a disconnect or Dispose send no
        /// request.
        /// </summary>
        public async Task DisconnectAsync(TimeSpan? timeout, CancellationToken cancellationToken = default)
        {
            if (_valid)
            {
                timeout ??= _settings.CoCDisconnectTimeout;

                ApiLoggingHelpers.LogApiCall(Logger, $"Disconnect(timeout: {timeout.Value})");

                // Asks the peer to disconnect and reports terminatedBySlave false to
                // OnDisconnected subscribers.
                await DisconnectChannelAsync(true, false, timeout, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Grants the peer deltaCredits more receive credits in three steps: it checks that the sum
        /// fits in a ushort, sends an LE flow control credit packet, then adds the credits to
        /// Source.Credits. Example: 65530 held plus 10 gives 65540, which throws here before
        /// anything is sent.
        /// </summary>
        public async Task AddReceiverCreditsAsync(ushort deltaCredits, CancellationToken cancellationToken)
        {
            if (deltaCredits < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaCredits), "Credits must be larger than 0");
            }

            MustBeValid();

            ApiLoggingHelpers.LogApiCall(Logger, "AddReceiverCredits(delta-credits: {0})", deltaCredits);

            // The lock is released before the network send, so incoming packets can keep spending
            // credits while the credit packet is in flight.
            await _creditReceiveLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                var newCredits = (Source.Credits + deltaCredits);

                if (newCredits > ushort.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(deltaCredits), $"Adding {deltaCredits} will make total credits {newCredits} which is bigger than max {ushort.MaxValue }");
                }
            }
            finally
            {
                _creditReceiveLock.Release();
            }

            try
            {
                // A timeout is rethrown as LeCreditBasedTimeoutException, and Source.Credits is
                // then left unchanged.
                await _leCreditBasedConnectionHandler.SendLeFlowControlCreditAsync(_connectionHandle, Source.Cid, deltaCredits, cancellationToken)
                                                     .ConfigureAwait(false);
            }
            catch (L2CapWaitTimeoutException e)
            {
                Logger.Error(e, "AddReceiverCredits L2CAP channel timeout: " + e.Message);

                throw new LeCreditBasedTimeoutException("AddReceiverCredits L2CAP channel timeout: " + e.Message, e);
            }

            await _creditReceiveLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // Recomputed because received packets or auto-crediting may have changed
                // Source.Credits while the lock was free. Math.Min keeps the cast from wrapping if
                // the new sum passes 65535.
                var newCredits = (Source.Credits + deltaCredits);
                var credits = (ushort)Math.Min(newCredits, ushort.MaxValue);
                Source.Credits = credits;
            }
            finally
            {
                _creditReceiveLock.Release();
            }
        }

        /// <summary>
        /// Handles one incoming packet: it spends a receive credit, strips the length header from
        /// an SDU's first packet, checks sizes, passes the payload to OnDataReceived and, with
        /// AutoGiveCredits, restores the credit. Example: a 100-byte SDU sent as 23-byte packets
        /// arrives as 21, 23, 23, 23 and 10 payload bytes. ReceivedDataSize climbs to 100, matches
        /// TotalDataSize and resets to 0.
        /// </summary>
        private async Task OnDataReceivedCallbackAsync(object sender, L2CapDataReceivedArgs e, CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiEvent(Logger, "Dynamic Channel data received. Channel: {0}", _destinationChannel.ChannelId);

            if (!_valid)
            {
                return;
            }

            await _creditReceiveLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // With no credit left the packet is not processed. Subscribers get an
                // OutOfReceiverCredits status instead, and SDU tracking is unchanged.
                if (Source.Credits < 1)
                {
                    Logger.Warn($"Dynamic Channel received data but is out of credits (Channel: {Source.Cid})");

                    await SendErrorEventAsync(DynamicChannelReceivedStatus.OutOfReceiverCredits, cancellationToken)
                        .ConfigureAwait(false);

                    return;
                }

                Source.Credits--;
            }
            finally
            {
                _creditReceiveLock.Release();
            }

            byte[] actualData = null;

            // A packet without data still spends its credit, and auto-crediting does not restore
            // it.
            if (e.Data == null)
            {
                return;
            }

            // A ReceivedDataSize of 0 marks the start of a new SDU, whose first two bytes carry
            // the SDU's total length.
            if (Source.ReceivedDataSize == 0)
            {
                // Fewer than two bytes can't hold that header, so the channel is disconnected.
                if (e.Data.Length < 2)
                {
                    Logger.Error($"Dynamic Channel data received too short to contain length header (received {e.Data.Length} bytes, Channel: {Source.Cid})");

                    await DisconnectChannelAsync(true, false, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);

                    return;
                }

                // Stored once per SDU and compared after each fragment to find the SDU's end.
                Source.TotalDataSize = BitConverter.ToUInt16(e.Data, 0);

                actualData = e.Data.Skip(2).ToArray();
            }
            else
            {
                actualData = e.Data;
            }

            var receivedDataSize = Source.ReceivedDataSize + actualData.Length;

            // Three size checks run in order, and each disconnects with a disconnection request:
            // payload above Source.PduSize, payload above Source.SduSize, and running SDU total
            // above Source.SduSize. The credit already spent is not returned.
            if (actualData.Length > Source.PduSize)
            {
                // This is fatal
                Logger.Error($"Dynamic Channel data received exceeding max PDU size (received {actualData.Length} bytes, max PDU size is {Source.PduSize}, Channel: {Source.Cid})");

                await DisconnectChannelAsync(true, false, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);

                return;
            }

            if (actualData.Length > Source.SduSize)
            {
                Logger.Warn($"Dynamic Channel data fragment received exceeding max SDU size (received {e.LongestFragment} bytes, max SDU size is {Source.SduSize}, Channel: {Source.Cid})");

                await DisconnectChannelAsync(true, false, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);

                return;
            }

            if (receivedDataSize > Source.SduSize)
            {
                Logger.Warn($"Dynamic Channel combined received data length exceeding max SDU size (received {receivedDataSize} bytes, max SDU size is {Source.SduSize}, Channel: {Source.Cid})");

                await DisconnectChannelAsync(true, false, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);

                return;
            }

            // Stored only after every check passes, so a rejected packet doesn't advance the SDU
            // total.
            Source.ReceivedDataSize = (ushort)receivedDataSize;

            // Each fragment is delivered on its own, so subscribers receive payload pieces, not
            // the joined SDU.
            if (OnDataReceived != null)
            {
                await EventHelpers.InvokeUserEventAsync(this,
                                                        nameof(OnDataReceived),
                                                        OnDataReceived,
                                                        () => new DynamicChannelDataReceivedEventArgs(actualData, Source.Cid),
                                                        InvokeMethodAsync.WhenAllTasksCompleted,
                                                        cancellationToken)
                                  .ConfigureAwait(false);
            }

            // Only an exact match resets tracking, so the next packet is read as a new SDU with a
            // header.
            if (Source.ReceivedDataSize == Source.TotalDataSize)
            {
                // Reset buffer
                Source.ReceivedDataSize = 0;
            }

            // Auto-crediting restores the spent credit locally for every delivered packet, but
            // tells the peer only while the total stays below AutoCreditsNotifyIsLessThanCredits.
            // Example: with a threshold of 10, a total of 4 after the increment sends one credit,
            // while a total of 12 sends nothing.
            if (_settings.AutoGiveCredits)
            {
                Logger.Trace("OnDataReceivedCallback: Auto-adding one credit");

                await _creditReceiveLock.WaitAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    Source.Credits++;
                }
                finally
                {
                    _creditReceiveLock.Release();
                }

                if (Source.Credits < _settings.AutoCreditsNotifyIsLessThanCredits)
                {
                    Logger.Trace("OnDataReceivedCallback: Notifying source of new credit available");

                    // Send failures are only logged, so a lost credit packet doesn't fail the
                    // receive path.
                    try
                    {
                        await _leCreditBasedConnectionHandler.SendLeFlowControlCreditAsync(_connectionHandle, Source.Cid, 1, cancellationToken)
                                                             .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Error releasing credits to slave (Channel: {Source.Cid}) : {ex.Message}");
                    }
                }
                else if (Logger.IsTraceEnabled)
                {
                    Logger.Trace($"OnDataReceivedCallback: Total credits >= {_settings.AutoCreditsNotifyIsLessThanCredits}. Not notifying source");
                }
            }
        }

        /// <summary>
        /// Takes every credit an SDU needs at once, or none. It throws
        /// DynamicChannelOutOfCreditsException when the packet count exceeds Destination.Credits;
        /// otherwise it subtracts the count under _creditSendLock. Example: 5 packets with 3
        /// credits throws, and with 7 credits leaves 2.
        /// </summary>
        private async Task<IList<byte[]>> PartitionCheckDataReserveCreditsAsync(byte[] data)
        {
            IList<byte[]> partitions = _dataPartitioner.PartitionDataToSend(data);

            await _creditSendLock.WaitAsync().ConfigureAwait(false);

            try
            {
                if (partitions.Count > Destination.Credits)
                {
                    throw new DynamicChannelOutOfCreditsException("Not enough credits available to send data. Credits available: {0}, credits needed: {1}",
                                                                  Destination.Credits,
                                                                  partitions.Count);
                }

                Destination.Credits -= (ushort)partitions.Count;

                return partitions;
            }
            finally
            {
                _creditSendLock.Release();
            }
        }

        /// <summary>
        /// Takes one send credit. It loops because a woken waiter must check again under the lock,
        /// where another path may have taken or zeroed the credits.
        /// </summary>
        private async Task GetOrWaitForCreditAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            while (true)
            {
                await _creditSendLock.WaitAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    if (Destination.Credits > 0)
                    {
                        Destination.Credits -= 1;

                        break;
                    }
                }
                finally
                {
                    _creditSendLock.Release();
                }

                // Waits outside the lock so OnLeFlowControlCreditHandlerAsync can add credits and
                // set the event. A false result means the timeout elapsed.
                if (!await _creditFlowEvent.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                {
                    throw new L2CapWaitTimeoutException("Timeout while waiting for credits");
                }
            }
        }

        /// <summary>
        /// Shared teardown for caller disconnects, peer requests and fatal receive or credit
        /// errors. sendDisconnectRequest chooses whether to ask the peer, and terminatedBySlave is
        /// passed on to OnDisconnected subscribers.
        /// </summary>
        private async Task DisconnectChannelAsync(bool sendDisconnectRequest, bool terminatedBySlave, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            // Cleared first, so packets arriving during the awaits below are ignored and
            // MustBeValid rejects new calls.
            _valid = false;

            // Don't dispatch callbacks to this subscriber.
            // Event will be disposed when user calls Dispose
            OnDataReceived = null;

            // Disable any sends that might be waiting for credits
            Source.Credits = 0;
            // With Destination.Credits at 0, a sender in GetOrWaitForCreditAsync can only leave
            // through timeout, cancellation or new peer credits.
            Destination.Credits = 0;

            timeout ??= _settings.CoCDisconnectTimeout;

            Logger.Debug($"DisconnectChannel(sendDisconnectRequest: {sendDisconnectRequest}, terminatedBySlave: {terminatedBySlave}, timeout: {timeout.Value})");

            if (sendDisconnectRequest)
            {
                try
                {
                    // A timeout here throws LeCreditBasedTimeoutException before the source
                    // channel is unsubscribed or OnDisconnected is raised.
                    await _disconnectionRequestHandler
                        .SendDisconnectionRequestAsync(_connectionHandle, Source.Cid, Destination.Cid, timeout, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (L2CapWaitTimeoutException e)
                {
                    Logger.Error(e, "Disconnect L2CAP channel timeout: " + e.Message);

                    throw new LeCreditBasedTimeoutException("Disconnect L2CAP channel timeout: " + e.Message, e);
                }
            }

            // Stops further data from the source channel before subscribers hear of the
            // disconnect.
            _sourceChannel.Unsubscribe();

            await InvokeDisconnectedEventAsync(terminatedBySlave, cancellationToken).ConfigureAwait(false);
        }

        private async Task InvokeDisconnectedEventAsync(bool terminatedBySlave, CancellationToken cancellationToken)
        {
            await EventHelpers.InvokeUserEventAsync(this,
                                                    nameof(OnDisconnected),
                                                    OnDisconnected,
                                                    () => new ConnectionOrientedChannelDisconnectEventArgs(terminatedBySlave),
                                                    InvokeMethodAsync.WhenAllTasksCompleted,
                                                    cancellationToken)
                              .ConfigureAwait(false);
        }

        /// <summary>
        /// Reports a receive problem through OnDataReceived, using the event args built from CID
        /// and status rather than data. Nothing is raised when there are no subscribers.
        /// </summary>
        private async Task SendErrorEventAsync(DynamicChannelReceivedStatus errorCode, CancellationToken cancellationToken)
        {
            if (OnDataReceived != null)
            {
                Logger.Warn($"Sending OnDataReceived error to user: {errorCode} (Channel {Source.Cid})");

                await EventHelpers.InvokeUserEventAsync(this,
                                                        nameof(OnDataReceived),
                                                        OnDataReceived,
                                                        () => new DynamicChannelDataReceivedEventArgs(Source.Cid, errorCode),
                                                        InvokeMethodAsync.WhenAllTasksCompleted,
                                                        cancellationToken)
                                  .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Both CIDs must match this channel. The peer started the disconnect, so no request is
        /// sent back, and OnDisconnected reports terminatedBySlave true.
        /// </summary>
        private async Task OnDisconnectRequestHandlerAsync(object sender, OnDisconnectRequestEventArgs e, CancellationToken cancellationToken)
        {
            if (Source.Cid != e.SourceCid || Destination.Cid != e.DestinationCid)
            {
                return;
            }

            Logger.Debug("Disconnect Request received from slave device");

            await DisconnectChannelAsync(false, true, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Peer credit grants add to Destination.Credits, so the packet must match Destination.Cid
        /// on this connection handle.
        /// </summary>
        private async Task OnLeFlowControlCreditHandlerAsync(object sender, DynamicDispatchedPacketEventArgs e, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"LeFlowControlCreditEvent received: {e}");
            }

            if (!e.MatchChannel(_connectionHandle, Destination.Cid))
            {
                Logger.Warn($"Doesn't match CID. {e.Packet.ChannelId} / {Source.Cid}: {e.Packet}");

                return;
            }

            var packet = e.Packet;

            if (!(packet is QueuedCreditPackage creditPackage))
            {
                return;
            }

            // Marked handled once it is a credit package for this channel, even if the zero-credit
            // check below then drops it.
            e.Handled = true;

            if (creditPackage.DeltaCredits == 0)
            {
                Logger.Warn("LE Flow Control Credit value of 0 received. Ignoring!");

                return;
            }

            int newCredits;
            ushort currentCredits;

            await _creditSendLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                currentCredits = Destination.Credits;

                newCredits = (currentCredits + creditPackage.DeltaCredits);

                Logger.Debug($"Received credits: {creditPackage.DeltaCredits} adding to existing credits {currentCredits} totalling {newCredits}");

                // Example: 65000 held plus 1000 granted gives 66000, above 65535, so the channel
                // is disconnected and no credits are added.
                if (newCredits > ushort.MaxValue)
                {
                    // Force disconnect
                    Logger.Error($"LE Flow Control Credits exceeds {ushort.MaxValue} ({newCredits}). Disconnecting channel!");

                    await DisconnectChannelAsync(true, false, _settings.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);

                    return;
                }

                Destination.Credits = (ushort)newCredits;
            }
            finally
            {
                _creditSendLock.Release();
            }

            // Notify SendAsync()er that credits are available
            _creditFlowEvent?.Set();

            // Subscribers get the previous count, the delta and the new total. The event is raised
            // whether or not a SendAsync was waiting.
            await EventHelpers.InvokeUserEventAsync(this,
                                                    nameof(OnAdditionalCredits),
                                                    OnAdditionalCredits,
                                                    () => new DynamicChannelAdditionalCreditsEventArgs(Source.Cid,
                                                                                                       currentCredits,
                                                                                                       creditPackage.DeltaCredits,
                                                                                                       (ushort)newCredits),
                                                    InvokeMethodAsync.WhenAllTasksCompleted,
                                                    cancellationToken)
                              .ConfigureAwait(false);
        }

        /// <summary>
        /// Guard for the public send and credit methods; it throws InvalidOperationException once
        /// the channel has been disconnected or disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MustBeValid()
        {
            if (!_valid)
            {
                throw new InvalidOperationException("Dynamic Channel is not open");
            }
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Dynamic Channel (Source: [{Source}], Destination: [{Destination}])";
        }

        /// <summary>
        /// Repeat calls return at once through _disposed. Unlike DisconnectChannelAsync, it sends
        /// no disconnection request and raises no OnDisconnected; it detaches both signalling
        /// handlers, clears all three events and disposes both channels and both data objects.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _valid = false;

            Logger.Debug($"Disposing Dynamic Channel with SourceCid: {Source.Cid} and DestinationCid: {Destination.Cid}");

            _disconnectionRequestHandler.OnDisconnectRequest -= OnDisconnectRequestHandlerAsync;
            _leCreditBasedConnectionHandler.OnLeFlowControlCredit -= OnLeFlowControlCreditHandlerAsync;

            OnDataReceived = null;
            OnAdditionalCredits = null;
            OnDisconnected = null;

            _sourceChannel.Dispose();
            _destinationChannel.Dispose();

            Source.Dispose();
            Destination.Dispose();

            _disposed = true;
        }
    }
}
