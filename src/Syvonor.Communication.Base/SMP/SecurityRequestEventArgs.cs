/*
 * Event data for an incoming security request, holding the AuthReq capabilities value given to the
 * constructor. ToString prints it as "AuthReq: " followed by that value.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.SMP
{
    [ExcludeFromCodeCoverage]
    public class SecurityRequestEventArgs : EventArgs
    {
        public NibelungSecurityCapabilities AuthReq { get; }

        public SecurityRequestEventArgs(NibelungSecurityCapabilities authReq)
        {
            AuthReq = authReq;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("AuthReq: {0}", AuthReq);
        }
    }
}
