/*
 * Member-less event data raised through PairingAgent.OnPasskeyDisplay to start a display request.
 */
using System;

namespace Syvonor.Communication.Base.SMP
{
    public class PasskeyDisplayEventArgs : EventArgs
    {
    }
}
