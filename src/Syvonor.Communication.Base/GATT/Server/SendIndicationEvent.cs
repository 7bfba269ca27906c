/*
 * Queued request to start an indication. When the server thread takes it, SendStartCallback
 * receives the handle, the data and the confirmation callback. Invoking the confirmation callback
 * is left to that send callback. It is not parked before connect, and all three members stay
 * settable after construction.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class SendIndicationEvent : ConnectionEvent
    {
        private byte[] data;
        private SendIndicationCallback sendStartCallback;
        private IndicationConfirmedCallback indicationConfirmedCallback;

        public SendIndicationEvent(ConnectionHandle connectionHandle, byte[] data, SendIndicationCallback sendStartCallback , IndicationConfirmedCallback indicationConfirmedCallback) 
            : base(connectionHandle)
        {
            Data = data;
            SendStartCallback = sendStartCallback;
            IndicationConfirmedCallback = indicationConfirmedCallback;
        }

        public IndicationConfirmedCallback IndicationConfirmedCallback
        {
            get { return indicationConfirmedCallback; }
            set { indicationConfirmedCallback = value; }
        }

        public SendIndicationCallback SendStartCallback
        {
            get { return sendStartCallback; }
            set { sendStartCallback = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }
    }
}
