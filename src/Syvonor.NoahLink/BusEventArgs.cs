/*
 * Carries a bus event's device ID, event type, device type, vendor ID and product ID as event
 * data. All values are set once in the constructor and can only be read by callers; ToString
 * formats them for logs.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.NoahLink
{
    [ExcludeFromCodeCoverage]
    public class BusEventArgs : EventArgs
    {
        public BusEventType EventType { get; private set; }

        public BusEventDeviceType DeviceType { get; private set; }

        public int Pid { get; private set; }

        public int Vid { get; private set; }

        public string DeviceId { get; private set; }

        public BusEventArgs(string deviceId, BusEventType eventType, BusEventDeviceType deviceType, int vid, int pid)
        {
            // A null device ID is rejected here, so DeviceId is never null after construction.
            if (deviceId == null) throw new ArgumentNullException("deviceId");
            DeviceId = deviceId;
            EventType = eventType;
            DeviceType = deviceType;
            Vid = vid;
            Pid = pid;
        }

        /// <summary>
        ///     Returns a <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </summary>
        /// <returns>
        ///     A <see cref="T:System.String" /> that represents the current <see cref="T:System.Object" />.
        /// </returns>
        public override string ToString()
        {
            // PID and VID print as uppercase hex without padding, so a Pid of 255 shows as "PID:
            // 0xFF".
            return string.Format("EventType: {0}, DeviceType: {1}, PID: 0x{2:X}, VID: 0x{3:X}, DeviceId: {4}",
                EventType, DeviceType, Pid, Vid, DeviceId);
        }
    }
}
