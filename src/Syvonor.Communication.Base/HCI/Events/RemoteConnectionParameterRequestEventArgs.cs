/*
 * Carries a remote device's request for new connection parameters: the handle, the interval range,
 * the latency and the supervision timeout, built either directly or by unpacking raw event bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.GATT;

namespace Syvonor.Communication.Base.HCI.Events
{
    public class RemoteConnectionParameterRequestEventArgs : EventArgs
    {

        public RemoteConnectionParameterRequestEventArgs(ConnectionHandle connectionHandle, ushort intMin, ushort intMax, ushort latency, ushort timeout)
        {
            ConnectionHandle = connectionHandle;
            IntervalMin = intMin;
            IntervalMax = intMax;
            MaxLatency = latency;
            SupervisionTimeout = timeout;
        }

        public ConnectionHandle ConnectionHandle { get; }
        public ushort IntervalMin { get; }
        public ushort IntervalMax { get; }
        public ushort MaxLatency { get; }
        public ushort SupervisionTimeout { get; }

        public static RemoteConnectionParameterRequestEventArgs CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            // The format string and the ConnectionHandle type go to StructPack.Unpack, which
            // builds the object from data starting at index; this type derives from EventArgs, so
            // packetInfo is accepted but not stored.
            return StructPack.Unpack<RemoteConnectionParameterRequestEventArgs>("x(H)HHHH", data, index, typeof(ConnectionHandle));
        }
    }
}
