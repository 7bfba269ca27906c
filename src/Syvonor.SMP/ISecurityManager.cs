/*
 * Defines the operations for sending SMP commands on a connection, with Start and Stop bracketing
 * its activity. Commands either await a response of a given opcode, typed as a SmpResponseBase
 * subclass, or are sent without waiting. The interface also covers identity resolution from an
 * address and IRK.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP
{
    public interface ISecurityManager : IDisposable
    {
        void Start();
        void Stop();

        /// <summary>
        /// The reply is matched by responseOpcode and returned as T.
        /// </summary>
        Task<T> SendCommandAsync<T>(
            ConnectionHandle connectionHandle,
            SmpOpcode opcode,
            byte[] data,
            SmpOpcode responseOpcode,
            CancellationToken cancellationToken
        )
            where T : SmpResponseBase;

        Task SendCommandNoResponseAsync(
            ConnectionHandle connectionHandle,
            SmpOpcode opcode,
            byte[] data,
            CancellationToken cancellationToken);

        bool TryResolveIdentity(Address address, byte[] irk);

        /// <summary>
        /// Returns a SemaphoreSlim; callers wait on it and release it themselves.
        /// </summary>
        SemaphoreSlim GetBondingLock();
    }
}
