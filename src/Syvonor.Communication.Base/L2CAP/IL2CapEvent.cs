/*
 * A settable signal that can be waited on with a timeout; both wait forms return a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IL2CapEvent: IDisposable
    {
        void Set();
        bool Wait(TimeSpan timeout);
        Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
