/*
 * Splits one byte payload into ACL data packets for a single connection handle and tracks how much
 * has been sent. Callers call GetNextChunk while AnyDataToSend is true. Each call prefixes up to
 * m_maxDataPacketLength payload bytes with a 4-byte header and advances the read index.
 * SignalDataSend sets the optional acknowledgement event. Dispose releases the data, and the event
 * too if it is owned.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// Bookeeping of data to send on a connection
    /// </summary>
    [ DebuggerDisplay( "Handle: {ConnectionHandle}" ) ]
    public sealed class DataToSend : IDisposable
    {
        private readonly int m_maxDataPacketLength;
        private byte[] m_data;
        private int m_index;
        private IL2CapEvent m_signalSendAckIl2CapEvent;
        /// <summary>
        /// When true, Dispose also disposes the acknowledgement event; otherwise disposing it is
        /// left to whoever supplied it.
        /// </summary>
        private readonly bool m_ownsEvent;

        public ConnectionHandle ConnectionHandle { get; }

        public DataToSend( int maxDataPacketLength, ConnectionHandle connectionHandle, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent )
        {
            m_maxDataPacketLength = maxDataPacketLength;
            ConnectionHandle = connectionHandle;
            m_signalSendAckIl2CapEvent = signalSendAckIl2CapEvent;
            m_ownsEvent = ownsEvent;
            // The payload is copied, so later changes to the caller's array do not alter chunks
            // still to be sent.
            m_data = data.ToArray();
        }

        public void SignalDataSend()
        {
            m_signalSendAckIl2CapEvent?.Set();
        }

        /// <summary>
        /// Get the next chunk of data
        /// </summary>
        public byte[] GetNextChunk()
        {
            if( !AnyDataToSend )
            {
                throw new InvalidOperationException( "No data available to get" );
            }

            // Example: with a maximum of 27 and 60 bytes of data, successive calls return 27, 27
            // and then 6 payload bytes.
            int chunkSize = Math.Min( m_maxDataPacketLength, m_data.Length - m_index );
            // Only the chunk at offset zero gets boundary flag None; every later chunk is marked
            // ContinuingFragment.
            bool itIsFirstChunk = ( m_index == 0 );
            var ret = PackData( ConnectionHandle, itIsFirstChunk ? AclPacketBoundaryFlags.None : AclPacketBoundaryFlags.ContinuingFragment, AclBroadcastHostFlag.NoBroadcast, m_data, m_index, chunkSize );
            // Once the index reaches the data length, AnyDataToSend turns false and a further call
            // throws.
            m_index += chunkSize;

            return ret;
        }

        /// <summary>
        /// Also false after Dispose, because the data is set to null.
        /// </summary>
        public bool AnyDataToSend
        {
            [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
            get { return m_data != null && m_index < m_data.Length; }
        }

        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static byte[] PackData( ConnectionHandle connectionHandle, AclPacketBoundaryFlags packetBoundaryFlags, AclBroadcastHostFlag broadcastFlag, byte[] data, int index, int chunkSize )
        {
            ushort connectionHandleAndFlags = EncodeHandleAndFlags( connectionHandle, packetBoundaryFlags, broadcastFlag );
            int actualChunkSize = Math.Min( data.Length - index, chunkSize );
            var ret = new byte[ 4 + chunkSize ];
            // Bytes 0-1 hold the handle and flags, low byte first; bytes 2-3 hold the payload
            // length the same way; the payload starts at offset 4.
            ret[ 0 ] = (byte) ( connectionHandleAndFlags & 0xFF );
            ret[ 1 ] = (byte) ( connectionHandleAndFlags >> 8 );
            ret[ 2 ] = (byte) ( actualChunkSize & 0xFF );
            ret[ 3 ] = (byte) ( actualChunkSize >> 8 );
            Array.Copy( data, index, ret, 4, chunkSize );

            return ret;
        }

        [ MethodImpl( MethodImplOptions.AggressiveInlining ) ]
        private static ushort EncodeHandleAndFlags( ConnectionHandle connectionHandle, AclPacketBoundaryFlags boundaryFlags, AclBroadcastHostFlag broadcastHostFlag )
        {
            // The boundary flag lands in bits 12-13 and the broadcast flag in bits 14-15, above
            // the handle value.
            return (ushort) (
                // For some reason the broadcast flag end up in bits 14-15; so predifine 2 bits shift
                (((ushort) ((byte) broadcastHostFlag << 2 | (byte) boundaryFlags)) << 12)
                |
                (ushort) connectionHandle.Value
                );
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            string dataSizeString = m_data == null ? "<already send>" : m_data.Length.ToString();
            return $"Data: {dataSizeString}, Index: {m_index}, ConnectionHandle: {ConnectionHandle}, AnyDataToSend: {AnyDataToSend}, Ack: {( m_signalSendAckIl2CapEvent != null ? "Yes" : "No" )}";
        }

        #region IDisposable Support
        /// <summary>
        /// After this, SignalDataSend does nothing and ToString reports the data as already sent.
        /// </summary>
        public void Dispose()
        {
            if( m_ownsEvent )
            {
                m_signalSendAckIl2CapEvent?.Dispose();
            }
            m_signalSendAckIl2CapEvent = null;
            m_data = null;
        }
        #endregion
    }
}
