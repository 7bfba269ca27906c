/*
 * Creates waiters for L2CAP responses keyed by connection handle, opcode and an optional attribute
 * handle, and can abort, remove or list them.
 */
using System;
using System.Collections.Generic;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IWaitForL2CapResponseFactory
    {
        WaitForL2CapResponse Create(ConnectionHandle connectionHandle, Enum opcode, AttributeHandle? attributeHandle = null);
        void AbortWaiting(ConnectionHandle connectionHandle);
        void RemoveWaiter(WaitForL2CapResponse wf);
        IEnumerable<string> GetQueueContent();
    }
}
