/*
 * Member-less event data raised through PairingAgent.OnPasskeyEntry to request a passkey.
 */
using System;

namespace Syvonor.Communication.Base.SMP
{
    public class PasskeyEntryEventArgs : EventArgs
    {
    }
}
