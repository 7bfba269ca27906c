using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Domain;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Syvonor.SMP.Domain
{
    /// <summary>
    /// Helper class to encode/decode different SMP attributes, base on the SMP standard
    /// </summary>
    public static class EncodingHelpers
    {
        /// <summary>
        /// Decode authentication policies from the raw value
        /// </summary>
        /// <param name="authReq">Auth requests as a raw value</param>
        /// <returns>Decoded security capabilities</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NibelungSecurityCapabilities DecodeAuthReq(byte authReq)
        {
            NibelungSecurityCapabilities deviceSecurityCapabilities = NibelungSecurityCapabilities.None;

            // The low two bits hold the Bonding_Flags (Core Vol 3 Part H 3.5.1): 00 No Bonding
            // leaves the result at None, 01 is Bonding, 10 and 11 are reserved.
            var bondingFlags = (byte)(authReq & 3);
            if ((authReq & 3) == 1)
            {
                // Plain assignment rather than OR is used for the bonding values; it is correct
                // only because these run before any other flag is added.
                deviceSecurityCapabilities = NibelungSecurityCapabilities.Bonding;
            }

            if (bondingFlags == 2)
            {
                deviceSecurityCapabilities = NibelungSecurityCapabilities.ReservedBondingType01;
            }

            if (bondingFlags == 3)
            {
                deviceSecurityCapabilities = NibelungSecurityCapabilities.ReservedBondingType02;
            }

            // Bits 2-7 are ORed on top of the bonding value, so every bit of the input byte maps
            // to a flag.
            if ((authReq & 4) == 4)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.Mitm;
            }

            if ((authReq & 8) == 8)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.SecureConnections;
            }

            if ((authReq & 16) == 16)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.RequestKeypress;
            }

            if ((authReq & 32) == 32)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.Reserved01;
            }

            if ((authReq & 64) == 64)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.Reserved02;
            }

            if ((authReq & 128) == 128)
            {
                deviceSecurityCapabilities |= NibelungSecurityCapabilities.Reserved03;
            }

            return deviceSecurityCapabilities;
        }

        /// <summary>
        /// Encode authentication policies into its raw value
        /// </summary>
        /// <param name="capabilities">Specified authentication policies</param>
        /// <returns>Encoded Security Capabilities</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte EncodeAuthReq(NibelungSecurityCapabilities capabilities)
        {
            // Bonding_Flags (Core Vol 3 Part H 3.5.1): No Bonding is 00, the value authReq starts
            // with; Bonding is 01; 10 and 11 are reserved. The bonding cases assign rather than
            // OR, so if several bonding flags are set the last one checked wins:
            // ReservedBondingType02 over ReservedBondingType01 over Bonding.
            byte authReq = 0;

            if (capabilities.HasFlag(NibelungSecurityCapabilities.Bonding))
            {
                authReq = 1;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.ReservedBondingType01))
            {
                authReq = 2;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.ReservedBondingType02))
            {
                authReq = 3;
            }

            // Flags from here on are ORed after the bonding value has been set; moving them above
            // the bonding assignments would erase them.
            if (capabilities.HasFlag(NibelungSecurityCapabilities.Mitm))
            {
                authReq |= 4;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.SecureConnections))
            {
                authReq |= 8;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.RequestKeypress))
            {
                authReq |= 16;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.Reserved01))
            {
                authReq |= 32;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.Reserved02))
            {
                authReq |= 64;
            }

            if (capabilities.HasFlag(NibelungSecurityCapabilities.Reserved03))
            {
                authReq |= 128;
            }
            // Example: Bonding with Mitm and SC gives 1 | 4 | 8 = 13.
            return authReq;
        }

        /// <summary>
        /// Decode key format from its raw representation into its readable value
        /// </summary>
        /// <param name="keyFormat">Key representation in raw format</param>
        /// <returns>Encoded key format</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LeKeyDistributionFormats DecodeKeyDistFormat(byte keyFormat)
        {
            // Each bit 0-7 maps to one flag, so decoding and then encoding a byte gives the same
            // byte back, provided the enum flags are distinct.
            var keyDistFormat = LeKeyDistributionFormats.None;

            if ((keyFormat & 1) == 1)
            {
                // Plain assignment is only valid because this is the first bit examined.
                keyDistFormat = LeKeyDistributionFormats.EncryptionKey;
            }

            if ((keyFormat & 2) == 2)
            {
                keyDistFormat |= LeKeyDistributionFormats.IdentityKey;
            }

            if ((keyFormat & 4) == 4)
            {
                keyDistFormat |= LeKeyDistributionFormats.SigningKey;
            }

            if ((keyFormat & 8) == 8)
            {
                keyDistFormat |= LeKeyDistributionFormats.LinkKey;
            }

            if ((keyFormat & 16) == 16)
            {
                keyDistFormat |= LeKeyDistributionFormats.Reserved00;
            }

            if ((keyFormat & 32) == 32)
            {
                keyDistFormat |= LeKeyDistributionFormats.Reserved01;
            }

            if ((keyFormat & 64) == 64)
            {
                keyDistFormat |= LeKeyDistributionFormats.Reserved02;
            }

            if ((keyFormat & 128) == 128)
            {
                keyDistFormat |= LeKeyDistributionFormats.Reserved03;
            }

            return keyDistFormat;
        }

        /// <summary>
        /// Encode key format from its readable value
        /// </summary>
        /// <param name="keyFormats">Key format value</param>
        /// <returns>Encoded key format in its raw representation</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte EncodeKeyDistFormat(LeKeyDistributionFormats keyFormats)
        {
            // Example: encryption and identity keys encode to 1 | 2 = 3.
            byte result = 0;

            if (keyFormats.HasFlag(LeKeyDistributionFormats.EncryptionKey))
            {
                // Assignment instead of OR relies on this being the first flag checked; reordering
                // would drop earlier bits.
                result = 1;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.IdentityKey))
            {
                result |= 2;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.SigningKey))
            {
                result |= 4;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.LinkKey))
            {
                result |= 8;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.Reserved00))
            {
                result |= 16;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.Reserved01))
            {
                result |= 32;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.Reserved02))
            {
                result |= 64;
            }

            if (keyFormats.HasFlag(LeKeyDistributionFormats.Reserved03))
            {
                result |= 128;
            }

            return result;
        }

        /// <summary>
        /// Encode Master Identification value
        /// </summary>
        /// <param name="cdi">Connected device identity</param>
        /// <returns>Encoded master identification data</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] EncodeMasterIdentification(ConnectedDeviceIdentity cdi)
        {
            if (cdi is null)
            {
                throw new ArgumentNullException(nameof(cdi));
            }

            // Ediv and Rand are packed in this order with the "Hb" format; the layout depends on
            // StructPack's format rules.
            return StructPack.Pack("Hb", cdi.Ediv, cdi.Rand);
        }

        /// <summary>
        /// Encode device identity address
        /// </summary>
        /// <returns>Encoded identity address</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte[] EncodeIdentityAddressInformation(Address address)
        {
            // The address type byte comes first: 0 for a public address, 1 for any other.
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            // We keep the bytes in a rev. order internaly, so we must reverse
            // then before appending them into the byte list
            return StructPack.Pack("Bb",
                                    (object)(address.IsPublicAddress ? (byte)0 : (byte)1),
                                    ((AddressWithoutType)address).ToByteArray().Reverse().ToArray());
        }
    }
}
