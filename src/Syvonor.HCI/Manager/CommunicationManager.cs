using Microsoft.Win32.SafeHandles;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Channels;

namespace Syvonor.HCI.Manager
{
    /// <summary>
    /// Manager for HCI Packets communication internally in the program.
    /// </summary>
    public sealed class CommunicationManager : ICommunicationManager
    {
        private static ILogger Logger => LogManager.GetLogger<CommunicationManager>();

        #region Send Queue Management

        /// <summary>
        /// Number of threads that have ever entered WaitSendEvent. It is only incremented, so it
        /// counts calls and not threads currently waiting.
        /// </summary>
        public static int WaitSendEventCount => _waitSendEventCount;

        // This is a non-busy event to wait for a send event. If the event is false then we'll wait for 50ms
        private nint[] _awaiters;

        /// <summary>
        /// Static, so it is shared by every CommunicationManager instance in the process.
        /// </summary>
        private static int _waitSendEventCount = 0;

        /// <summary>
        /// Held at most one count, so several signals before the sender wakes collapse into a
        /// single wake-up. The sender then drains the load balancer on its own.
        /// </summary>
        private readonly SemaphoreSlim _waitForAvailableBuffers; // For the datapackets
        private readonly IDataLoadBalancer _loadBalancer;

        public int MaxDataPacketLength { get; private set; }

        public int TotalNumDataPackets { get; private set; }

        private bool _disposed;
        /// <summary>
        /// Used until SetDataBufferSize is called with the controller's real buffer size.
        /// </summary>
        private const int DefaultDataPacketLength = 0xFC;
        private const int DefaultTotalNumDataPackets = 9;

        // Result when the first handle (the cancellation handle) is signalled
        private const int WaitObjectCancelled = 0;
        // Result when the wait timed out
        private const int WaitTimeout = 258;

        #endregion

        /// <summary>
        /// WaitForMultipleObjects returns -1 on failure. It is turned into a Win32Exception so the
        /// failure cannot be read as a handle index or a timeout.
        /// </summary>
        private static int WaitForMultipleObjectsWrapper(Int32 nCount, nint[] pHandles, Boolean bWaitAll, UInt32 dwMilliseconds)
        {
            var result = Win32Helpers.WaitForMultipleObjects(nCount, pHandles, bWaitAll, dwMilliseconds);
            if (result == -1)
                throw new Win32Exception();

            return result;
        }

        public CommunicationManager(IDataLoadBalancer dataLoadBalancer)
            : this(dataLoadBalancer, DefaultDataPacketLength, DefaultTotalNumDataPackets)
        {
        }

        public CommunicationManager(IDataLoadBalancer dataLoadBalancer, int dataPacketLength, int totalNumDataPackets)
        {
            _loadBalancer = dataLoadBalancer ?? throw new ArgumentNullException(nameof(dataLoadBalancer));
            // Starts at 0 with a maximum of 1, so the first WaitSendEvent blocks until something
            // is signalled.
            _waitForAvailableBuffers = new(0, 1);

            // Add the connection specifically for echo...
            _loadBalancer.AddConnection(ConnectionHandle.DataEchoConnectionHandle, ConnectionPriority.Low);
            // Called last so the load balancer, including the echo connection, already exists when
            // it receives the buffer count.
            SetDataBufferSize(dataPacketLength, totalNumDataPackets);
        }

        /// <summary>
        /// Process the data to send and put it in the send queue.
        /// All data sent through here will be held up until data is finished being sent.
        /// </summary>
        /// <param name="dataToSend"></param>
        public void PutInSendQueue(DataToSend dataToSend)
        {
            if (dataToSend == null)
                throw new ArgumentNullException(nameof(dataToSend));

            // Queue first, then signal, so the woken sender always finds the data already queued.
            _loadBalancer.AddDataToSend(dataToSend);

            SignalHciPacketToSend();
        }

        public FetchedDataToSend GetDataToSend()
        {
            return _loadBalancer.GetDataToSend();
        }


        public void AddConnection(ConnectionHandle connectionHandle, ConnectionPriority connectionPriority)
        {
            _loadBalancer.AddConnection(connectionHandle, connectionPriority);
        }

        public void RemoveConnection(ConnectionHandle connectionHandle)
        {
            _loadBalancer.RemoveConnection(connectionHandle);
        }

        public void SetDataBufferSize(int dataPacketLength, int totalNumDataPackets)
        {
            // Zero is accepted for both values and is passed straight to the load balancer as the
            // buffer total.
            if (dataPacketLength < 0)
                throw new ArgumentOutOfRangeException(nameof(dataPacketLength));
            if (totalNumDataPackets < 0)
                throw new ArgumentOutOfRangeException(nameof(totalNumDataPackets));

            Logger.Debug("SetDataBufferSize: dataPacketLength: {0}, totalNumDataPackets: {1}", dataPacketLength, totalNumDataPackets);

            MaxDataPacketLength = dataPacketLength;
            TotalNumDataPackets = totalNumDataPackets;

            // Update the load balancer with the new total buffers to keep track of
            _loadBalancer.UpdateMaxDataBuffers(TotalNumDataPackets);
        }

        /// <summary>
        /// Only wakes the sender when the load balancer reports that a buffer was actually
        /// released. Otherwise a sender with nothing sendable would spin.
        /// </summary>
        public void AddDataBuffers(ConnectionHandle connectionHandle, int dataBuffersToAdd)
        {
            // Decrement the pending packet amount
            _loadBalancer.FreeUpDataBuffer(connectionHandle, dataBuffersToAdd, out var released);
            if (released)
                SignalHciPacketToSend();
        }

        public void SignalHciPacketToSend()
        {
            // This function could be called by multiple threads
            // This must be signalled when we know there is a packet to process so we can wake up the sleeping thread
            try
            {
                // Checking the count and releasing are separate steps, so two threads can both see
                // 0. The second Release then throws SemaphoreFullException, which is expected and
                // only traced.
                if (_waitForAvailableBuffers.CurrentCount < 1)
                    _waitForAvailableBuffers.Release();

                Logger.Trace("WaitForAvailableBuffers Current count: {0}", _waitForAvailableBuffers.CurrentCount);
            }
            catch (SemaphoreFullException sfe)
            {
                Logger.Trace(sfe);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Exception while trying to release semaphore");
            }
        }

        #region Cancellation

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            // The order matters: index 0 must be the cancellation handle so the wait result
            // matches WaitObjectCancelled. The raw handles are not ref-counted, so the token
            // source and the semaphore must outlive every wait.
            _awaiters = [cancellationToken.WaitHandle.SafeWaitHandle.DangerousGetHandle(), _waitForAvailableBuffers.AvailableWaitHandle.SafeWaitHandle.DangerousGetHandle()];
        }

        #endregion

        /// <summary>
        /// Wait until the send event is signalled while processing the send queue.
        /// If event is signalled then it will return otherwise it will keep looping if there is still data that needs to be processed.
        /// </summary>
        /// <returns>True if action successful.  False if operation is cancelled or terminated.</returns>
        public bool WaitSendEvent()
        {
            // Also thrown after Dispose, because Dispose clears _awaiters.
            if (_awaiters == null)
                throw new InvalidOperationException("Must call SetCancellationToken first");

            try
            {
                Interlocked.Increment(ref _waitSendEventCount);
                long x = 0;
                while (true)
                {
                    // Wait for any to push
                    // Because of the modified ordered channel read (ie. priority left beyond max allowed)
                    // Then it may break out early and could capture the awaiters early.
                    var handleClosed = WaitForMultipleObjectsWrapper(2, _awaiters, false, 50); // Wake up every 50ms to check if we need to shutdown or there is data that still needs processing
                    // If both handles are signalled, the lowest index wins, so cancellation takes
                    // precedence over pending data.
                    if (handleClosed == WaitObjectCancelled)
                        return false;

                    // Wake up when the next packet has been signalled
                    if (handleClosed != WaitTimeout)
                    {
                        try
                        {
                            // Consumes the single count that set AvailableWaitHandle. Without this
                            // the handle would stay signalled and every later wait would return at
                            // once.
                            if (!_waitForAvailableBuffers.Wait(0))
                                Logger.Error("Failed to acquire WaitForAvailableBuffers semaphore. This should not happen.");

                            break;
                        }
                        catch (Exception ex)
                        {
                            // It is really bad idea to lose the semaphore (ie. it means we are out of sync).  Not sure how to correct this... but lets just break out before we get too far behind.
                            Logger.Error(ex, "Exception while trying to wait for WaitForAvailableBuffers semaphore");
                            break;
                        }
                    }

                    // Counts 50 ms timeouts only. A signalled wait breaks out before reaching this
                    // line.
                    x++;
                    // Give some notification that we are still waiting?
                    if (Logger.IsTraceEnabled)
                    {
                        if (x > 0)
                        {
                            // Every 20 timeouts is 20 × 50 ms = 1000 ms. The logged value is in
                            // milliseconds, for example x = 40 logs 2000.
                            if (x % 20 == 0)
                            {
                                // almost 1 second
                                var seconds = 50 * x;
                                Logger.Trace($"WaitSendEvent: Waiting to send... {seconds}");
                            }
                        }
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (AbandonedMutexException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                // Our event was destroyed...
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Repeated calls are ignored. Any exception from disposing is swallowed, so
                // Dispose never throws.
                if (!_disposed)
                {
                    _disposed = true;
                    _waitForAvailableBuffers.Dispose();
                    // Cleared so WaitSendEvent fails fast instead of waiting on a disposed
                    // semaphore's handle.
                    _awaiters = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
