/*
 * Event data for passkey confirmation, carrying one settable integer Passkey and no other members.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.SMP
{
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Passkey", Justification = "This is a spec-defined name")]
    public class PasskeyConfirmEventArgs : EventArgs
    {
        public int Passkey { get; set; }
    }
}
