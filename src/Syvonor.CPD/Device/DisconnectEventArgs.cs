/*
 * Describes a dropped connection: the raw HCI reason code, an optional text for it, and the peer
 * address, which must not be null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class DisconnectEventArgs : EventArgs
    {
        public byte   Reason                { get; }
        public string ReasonText            { get; }
        /// <summary>
        /// True only when the reason equals the HCI code for termination by the local host; every
        /// other code gives false.
        /// </summary>
        public bool   TerminatedByLocalHost => Reason == (byte)HciErrorCode.ConnectionTerminatedByLocalHost;
        public string Address               { get; }

        public DisconnectEventArgs(byte reason, string reasonText, string address)
        {
            Reason      = reason;
            ReasonText  = reasonText;
            Address     = address ?? throw new ArgumentNullException(nameof(address));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return
                $"{nameof(Reason)}: {Reason}, {nameof(ReasonText)}: {ReasonText}, {nameof(TerminatedByLocalHost)} : {TerminatedByLocalHost}, {nameof(Address)}: {Address}";
        }
    }
}
