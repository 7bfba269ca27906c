/*
 * Declares a scheduler of outgoing data across connections. Connections are registered with a
 * priority, data is queued with AddDataToSend and pulled with GetDataToSend, and buffers return
 * per connection through FreeUpDataBuffer with a delta and an out flag. GetStats returns
 * ConnectEntryStats entries.
 */
using System.Collections.Generic;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.Communication.Base.HCI.LoadBalancer
{
    public interface IDataLoadBalancer
    {
        FetchedDataToSend GetDataToSend();
        void FreeUpDataBuffer(ConnectionHandle connectionHandle, int delta, out bool unstalled);
        void FreeUpAllDataBuffers(ConnectionHandle connectionHandle);

        void AddDataToSend(DataToSend dataToSend);

        void AddConnection(ConnectionHandle connectionHandle, ConnectionPriority connectionPriority);
        void RemoveConnection(ConnectionHandle connectionHandle);
        int GetQueueLength(ConnectionHandle connectionHandle);

        void UpdateMaxDataBuffers(int maxNumDataBuffers);
        void UpdateConnections(KeyValuePair<ConnectionHandle, ConnectionPriority>[] connHandleConnPrioPairs);
        ConnectEntryStats[] GetStats();
    }
}
