/*
 * Connects the SMP pairing flow to application code for passkey entry, display and confirmation.
 * Each Invoke method first ensures a pending TaskCompletionSource for its kind, then raises the
 * matching user event, then waits for the application to answer through PasskeyEntry,
 * PasskeyDisplay or PasskeyConfirm, which complete that source. The event handler and the answer
 * are each bounded separately by the passkey action timeout. Each method clears its source in
 * finally so that a later call starts fresh. Dispose cancels any source still pending.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;

namespace Syvonor.Communication.Base.SMP
{
    public class PairingAgent : IDisposable
    {
        /// <summary>
        /// Passed through to EventHelpers as the sender of every raised event.
        /// </summary>
        private readonly object _sender;

        private TaskCompletionSource<bool> _passkeyConfirmationTCS;

        private TaskCompletionSource<int> _passkeyEntryTCS;

        private TaskCompletionSource<int> _passkeyDisplayTCS;

        /// <summary>
        /// Applied separately to the event handler and to the wait for the answer. With 30 seconds,
        /// a handler taking 10 seconds still leaves 30 more seconds for the answer.
        /// </summary>
        private TimeSpan _passkeyActionTimeout;

        public PairingAgent(object sender, TimeSpan passkeyActionTimeout)
        {
            _sender = sender;
            _passkeyActionTimeout = passkeyActionTimeout;
        }

        public event AsyncEventHandler<PasskeyEntryEventArgs> OnPasskeyEntry;

        public event AsyncEventHandler<PasskeyDisplayEventArgs> OnPasskeyDisplay;

        public event AsyncEventHandler<PasskeyConfirmEventArgs> OnPasskeyConfirm;

        /// <summary>
        /// Resolves to the passkey supplied through PasskeyEntry. The source is created before the
        /// event is raised so that a handler can answer from inside its own call.
        /// </summary>
        public async Task<int> InvokePasskeyEntryEventAsync(PasskeyEntryEventArgs args, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default;
            // When a source is already pending, it is reused without registering a cancel
            // callback. The finally block still clears the field.
            if (_passkeyEntryTCS == null)
            {
                // RunContinuationsAsynchronously keeps the awaiting pairing code from running
                // inline on the thread that calls PasskeyEntry.
                var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _passkeyEntryTCS = tcs;
                // The callback cancels only the source created here and is released when this
                // call ends.
                registration = cancellationToken.Register(() => { tcs.TrySetCanceled(); });
            }

            try
            {
                // This only waits for the handlers to finish. The result comes from the source on
                // the next line.
                await EventHelpers
                      .InvokeUserEventUnsafeAsync(_sender, nameof(OnPasskeyEntry), OnPasskeyEntry, args, cancellationToken)
                      .TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);

                return await _passkeyEntryTCS.Task.TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);
            }
            finally
            {
                registration.Dispose();
                // Clearing the field on success, timeout or cancellation makes later PasskeyEntry
                // calls return false until the next request.
                _passkeyEntryTCS = null;
            }
        }

        /// <summary>
        /// Same sequence as passkey entry, but resolved by PasskeyDisplay and raised through
        /// OnPasskeyDisplay.
        /// </summary>
        public async Task<int> InvokePasskeyDisplayEventAsync(PasskeyDisplayEventArgs args, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default;
            if (_passkeyDisplayTCS == null)
            {
                var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _passkeyDisplayTCS = tcs;
                registration = cancellationToken.Register(() => { tcs.TrySetCanceled(); });
            }

            try
            {
                await EventHelpers
                      .InvokeUserEventUnsafeAsync(_sender, nameof(OnPasskeyDisplay), OnPasskeyDisplay, args, cancellationToken)
                      .TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);

                return await _passkeyDisplayTCS.Task.TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);
            }
            finally
            {
                registration.Dispose();
                _passkeyDisplayTCS = null;
            }
        }

        /// <summary>
        /// Same sequence as passkey entry, but the result is the match decision passed to
        /// PasskeyConfirm.
        /// </summary>
        public async Task<bool> InvokePasskeyConfirmEventAsync(PasskeyConfirmEventArgs args, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default;
            if (_passkeyConfirmationTCS == null)
            {
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _passkeyConfirmationTCS = tcs;
                registration = cancellationToken.Register(() => { tcs.TrySetCanceled(); });
            }

            try
            {
                await EventHelpers
                      .InvokeUserEventUnsafeAsync(_sender, nameof(OnPasskeyConfirm), OnPasskeyConfirm, args, cancellationToken)
                      .TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);

                return await _passkeyConfirmationTCS.Task.TimeoutAfter(_passkeyActionTimeout).ConfigureAwait(false);
            }
            finally
            {
                registration.Dispose();
                _passkeyConfirmationTCS = null;
            }
        }

        /// <summary>
        /// Returns false when no confirmation is pending, or when the pending one is already
        /// completed or cancelled.
        /// </summary>
        public bool PasskeyConfirm(bool match)
        {
            if (_passkeyConfirmationTCS == null)
            {
                return false;
            }

            return _passkeyConfirmationTCS.TrySetResult(match);
        }

        /// <summary>
        /// Completes a pending entry request with passkey. It returns false if none is waiting or
        /// if it was already answered.
        /// </summary>
        public bool PasskeyEntry(int passkey)
        {
            if (_passkeyEntryTCS == null)
            {
                return false;
            }

            return _passkeyEntryTCS.TrySetResult(passkey);
        }

        /// <summary>
        /// Completes a pending display request the same way, returning false when there is nothing
        /// to complete.
        /// </summary>
        public bool PasskeyDisplay(int passkey)
        {
            if (_passkeyDisplayTCS == null)
            {
                return false;
            }

            return _passkeyDisplayTCS.TrySetResult(passkey);
        }

        /// <summary>
        /// Awaiting Invoke calls see their pending source end as cancelled, and the fields are
        /// reset so that answer methods return false.
        /// </summary>
        public void Dispose()
        {
            if (_passkeyConfirmationTCS != null)
            {
                _passkeyConfirmationTCS.SetCanceled();
                _passkeyConfirmationTCS = null;
            }

            if (_passkeyDisplayTCS != null)
            {
                _passkeyDisplayTCS.SetCanceled();
                _passkeyDisplayTCS = null;
            }

            if (_passkeyEntryTCS != null)
            {
                _passkeyEntryTCS.SetCanceled();
                _passkeyEntryTCS = null;
            }
        }
    }
}
