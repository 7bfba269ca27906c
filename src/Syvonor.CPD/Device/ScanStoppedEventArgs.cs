/*
 * Tells subscribers why a scan stopped, through a single ScanStopReason.
 */
using System;

namespace Syvonor.CPD.Device
{
    public sealed class ScanStoppedEventArgs : EventArgs
    {
        public ScanStopReason Reason { get; }

        public ScanStoppedEventArgs(ScanStopReason reason)
        {
            Reason = reason;
        }

        public override string ToString()
        {
            return $"{nameof(Reason)}: {Reason}";
        }
    }
}
