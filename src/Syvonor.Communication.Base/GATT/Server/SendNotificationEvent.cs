/*
 * Queued request to send a notification. When the server thread takes it, SendStartCallback
 * receives the handle and data, and NotificationSentCallback, if not null, runs right after with
 * the handle. It is not parked before connect.
 */
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.GATT.Server
{
    internal class SendNotificationEvent : ConnectionEvent
    {
        private byte[] data;
        private SendNotificationCallback sendStartCallback;
        private NotificationSentCallback notificationSentCallback;

        public SendNotificationEvent(ConnectionHandle connectionHandle, byte[] data, SendNotificationCallback sendStartCallback, NotificationSentCallback cb) 
            : base(connectionHandle)
        {
            Data = data;
            SendStartCallback = sendStartCallback;
            // Assigned to the backing field directly, which has the same effect as the property
            // setter.
            notificationSentCallback = cb;
        }

        public NotificationSentCallback NotificationSentCallback
        {
            get { return notificationSentCallback; }
            set { notificationSentCallback = value; }
        }

        public SendNotificationCallback SendStartCallback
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
