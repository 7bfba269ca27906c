/*
 * Carries the pairing and key material recorded for one connected device as an immutable value.
 * The constructor rejects a null address, copies each optional key sequence into an array and
 * checks its length. Once an instance exists, every present key has its fixed size and a missing
 * one is null, which the Has properties report. CanBeUsedForBonding and ToString read only these
 * stored values.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Communication.Base.SMP
{
    using Syvonor.Core;
    using Syvonor.Domain;

    public sealed class ConnectedDeviceIdentity
    {
        public Address Address { get; }
        public IReadOnlyCollection<byte> Irk { get; }
        public IReadOnlyCollection<byte> Ltk { get; }
        public ushort Ediv { get; }
        public IReadOnlyCollection<byte> Rand { get; }
        public IReadOnlyCollection<byte> Csrk { get; }

        public bool HasIrk => Irk != null;
        public bool HasLtk => Ltk != null;
        public bool HasRand => Rand != null;
        public bool HasCsrk => Csrk != null;

        public bool IsIntermediateDeviceIdentity { get; }
        public PairingType PairingMethod { get; }
        public PairingVerificationMethod PairingVerificationMethod { get; }
        public bool Authenticated { get; }
        public bool BondingUsed { get; }

        /// <summary>
        /// True only when bonding was used and at least one of Ltk, Rand or Irk is present; Csrk
        /// alone does not count. Example: Ltk set with BondingUsed false gives false.
        /// </summary>
        public bool CanBeUsedForBonding => (HasLtk || HasRand || HasIrk) && BondingUsed;

        public ConnectedDeviceIdentity(
            Address address,
            ushort ediv,
            IEnumerable<byte> irk,
            IEnumerable<byte> ltk,
            IEnumerable<byte> rand,
            IEnumerable<byte> csrk,
            bool firstTime,
            PairingType pairingMethod,
            PairingVerificationMethod pairingVerificationMethod,
            bool authenticated,
            bool bondingUsed)
        {
            if (address == null) { throw new System.ArgumentNullException(nameof(address)); }

            // Stores the result of Address.FromAddress with the caller's AddressType instead of
            // the passed reference itself.
            Address = Address.FromAddress(address, address.AddressType);
            Ediv = ediv;
            // ToArray copies the sequence, so later changes to the caller's collection do not show
            // here; null stays null and means absent.
            Irk = irk?.ToArray();
            Ltk = ltk?.ToArray();
            Rand = rand?.ToArray();
            Csrk = csrk?.ToArray();
            // The firstTime argument becomes IsIntermediateDeviceIdentity.
            IsIntermediateDeviceIdentity = firstTime;
            PairingMethod = pairingMethod;
            PairingVerificationMethod = pairingVerificationMethod;
            Authenticated = authenticated;
            BondingUsed = bondingUsed;

            // Lengths are checked after assignment, but the throw means no instance is produced.
            // An empty array counts as present and fails: an Irk of 15 or 0 bytes throws, while 16
            // passes.
            if ((Irk != null) && (Irk.Count != 16))
            { throw new System.ArgumentException("Must be 16 bytes", nameof(irk)); }

            if ((Ltk != null) && (Ltk.Count != 16))
            { throw new System.ArgumentException("Must be 16 bytes", nameof(ltk)); }

            if ((Rand != null) && (Rand.Count != 8))
            { throw new System.ArgumentException("Must be 8 bytes", nameof(rand)); }

            if ((Csrk != null) && (Csrk.Count != 16))
            { throw new System.ArgumentException("Must be 16 bytes", nameof(csrk)); }
        }


        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return
                $"Address: {Address}, IRK: {(HasIrk ? Irk.ToHexString(false) : "<n/a>")}, STK: {(HasLtk ? Ltk.ToHexString(false) : "<n/a>")}, Ediv: {Ediv:X}, Rand: {(HasRand ? Rand.ToHexString(false) : "<n/a>")}, CSRK: {(HasCsrk ? Csrk.ToHexString(false) : "<n/a>")}, Intermediate: {IsIntermediateDeviceIdentity}, PairingMethod: {PairingMethod}, PairingVerificationMethod {PairingVerificationMethod}, BondingUsed {BondingUsed}";
        }
    }
}
