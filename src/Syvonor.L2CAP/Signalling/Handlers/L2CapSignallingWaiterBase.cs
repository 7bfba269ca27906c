/*
 * Base for response waiters built on a ManualResetEvent. Set signals the event through SafeSet,
 * and Wait blocks for a caller-given or 10-second timeout, returning false if it expires.
 */
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core;
using System;
using System.Threading;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public abstract class L2CapSignallingWaiterBase : IDisposable
    {
        private static readonly TimeSpan MaxWaitForResponseTime = TimeSpan.FromSeconds(10.0);

        private ManualResetEvent? _receiveEvent;

        public abstract void Signal(L2CapSignallingResponseBase response);

        protected L2CapSignallingWaiterBase()
        {
            _receiveEvent = new ManualResetEvent(false);
        }

        protected bool Wait(TimeSpan? waitTime)
        {
            // A null waitTime means the 10-second default, not an unbounded wait.
            return !waitTime.HasValue
                ? _receiveEvent!.WaitOne(MaxWaitForResponseTime)
                : _receiveEvent!.WaitOne(waitTime.Value);
        }
        protected void Set()
        {
            _receiveEvent!.SafeSet();
        }

        /// <summary>
        /// After Release, _receiveEvent is null, so Wait and Set must not be called. Calling
        /// Release a second time does nothing.
        /// </summary>
        protected void Release()
        {
            if (_receiveEvent != null)
            {
                _receiveEvent.Dispose();
                _receiveEvent = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Release();
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
