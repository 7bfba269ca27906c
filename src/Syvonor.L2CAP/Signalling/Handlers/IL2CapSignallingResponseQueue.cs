/*
 * Pairs outgoing signalling commands with their replies: a waiter is taken for a connection
 * handle, identifier and opcode, and FindSignalCommand hands a received response to the matching
 * waiter, returning false when none matches.
 */
using Syvonor.Communication.Base.L2CAP.Response;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public interface IL2CapSignallingResponseQueue : IDisposable
    {
        L2CapSignallingWaiter<T> GetWaiterForCommand<T>(ConnectionHandle connectionHandle, byte identifier, L2CapSignallingOpcode opcode)
            where T : L2CapSignallingResponseBase;

        bool FindSignalCommand(ConnectionHandle connectionHandle, byte identifier, L2CapSignallingOpcode opcode, L2CapSignallingResponseBase response);
    }
}
