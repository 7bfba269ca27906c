using System.Collections.Generic;
using System.Linq;
using Syvonor.Communication.Base.SMP;
using Syvonor.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP
{
    /// <summary>
    /// Pairing parameters
    /// </summary>
    public class LeSecureConnectorDeviceProperties
    {
        /// <summary>
        /// The client's additional device capabilities
        /// </summary>
        public IoCapabilities IoCapabilities { get; }      
        /// <summary>
        /// The client's security capabilities for Nibelung
        /// </summary>
        public NibelungSecurityCapabilities NibelungSecurityCapabilities { get; }
        /// <summary>
        /// The client's OOB data flags
        /// </summary>
        public OobDataFlags OobDataFlags { get; }

        /// <summary>
        /// The client pairing parameters
        /// </summary>
        public byte[] ConnectionParams { get; }

        /// <summary>
        /// The Address which is used for 'role' determination by the
        /// LE Secure Authentication Algorithm. Add the address type to the start of the byte array
        /// </summary>
        public byte[] AddressDataWithFlag { get; }

        /// <summary>
        /// The client's IRK
        /// </summary>
        public IReadOnlyList<byte> Irk { get; }

        /// <summary>
        /// The client's actual encryption key size
        /// </summary>
        public int ActualKeySize { get; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="ioCapabilities">The client's additional device capabilities.</param>
        /// <param name="nibelungSecurityCapabilities"></param>
        /// <param name="oobDataFlags">The client's OOB data flags. 0x00 OOB Authentication data not present, 0x01 OOB Authentication data from remote device present</param>
        /// <param name="address">The peer's address</param>
        /// <param name="irk"></param>
        /// <param name="actualKeySize">The client's actual encryption key size</param>
        public LeSecureConnectorDeviceProperties(IoCapabilities ioCapabilities,
            NibelungSecurityCapabilities nibelungSecurityCapabilities, OobDataFlags oobDataFlags,
            Address address, IEnumerable<byte> irk, int actualKeySize)
        {
            IoCapabilities = ioCapabilities;
            NibelungSecurityCapabilities = nibelungSecurityCapabilities;
            OobDataFlags = oobDataFlags;
            if (irk != null)
            {
                // When irk is null, Irk stays null rather than becoming empty.
                Irk = irk.ToList().AsReadOnly();
            }

            // The order AuthReq, OOB, IO capability is the 3-byte IOcap input to f6. It is built
            // in big-endian order for that function.
            ConnectionParams = new[] {
                (byte)EncodingHelpers.EncodeAuthReq(NibelungSecurityCapabilities),
                (byte)OobDataFlags,
                (byte)IoCapabilities
            };
            ActualKeySize = actualKeySize;

            // end up big-endian
            // reference implementation doesn't assume little-endian here
            AddressDataWithFlag = (address.IsPublicAddress ? new byte[] { (byte)0 } : new byte[] { (byte)1 })
                .Concat(((AddressWithoutType)address).ToByteArray()).ToArray();
        }
    }
}
