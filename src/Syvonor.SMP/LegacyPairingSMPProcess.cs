/*
 * Supplies the current time through IDateTimeProvider and groups the fixed inputs for legacy
 * pairing: capabilities, OOB flags, local address, IRK and a synchronisation event.
 */
using System;
using System.Threading;
using Syvonor.Communication.Base.SMP;
using Syvonor.Domain;

namespace Syvonor.SMP {
    /// <summary>
    /// Returns DateTime.Now, which is local time, not UTC.
    /// </summary>
    internal class DateTimeProvider : IDateTimeProvider {
        public DateTime Now () {
            return DateTime.Now;
        }
    }

    public class LegacyPairingProperties {

        public IoCapabilities              IoCapabilities              { get; }
        public NibelungSecurityCapabilities    ElnedorSecurityCapabilities     { get; }
        public OobDataFlags                OobDataFlags                { get; }
        public Address                     LocalAddress                { get; }
        public byte[]                      Irk                         { get; }
        public AutoResetEvent              AfterRequestBeforeConfirmEvent { get; }

        /// <summary>
        /// Stores each argument as given, without null or length checks; the byte array and the
        /// event are kept by reference.
        /// </summary>
        public LegacyPairingProperties ( IoCapabilities ioCapabilities, NibelungSecurityCapabilities elnedorSecurityCapabilities, OobDataFlags oobDataFlags, Address localAddress, byte[] irk, AutoResetEvent afterRequestBeforeConfirmEvent ) {
            IoCapabilities          = ioCapabilities;
            ElnedorSecurityCapabilities = elnedorSecurityCapabilities;
            OobDataFlags            = oobDataFlags;
            LocalAddress            = localAddress;
            Irk                     = irk;
            AfterRequestBeforeConfirmEvent = afterRequestBeforeConfirmEvent;
        }
    }
}
