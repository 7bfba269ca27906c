using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.HCI.Domain;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI
{
    /// <summary>
    /// Extended HCI layer interface.
    /// </summary>
    public interface IHciLayerEx : IHciLayer
    {
        /// <summary>
        /// Checks the opcodes against the supported commands; failure handling belongs to the
        /// implementation.
        /// </summary>
        void EnsureCommandsAreAllowed(params CommandOpcode[] opcodes);
        /// <summary>
        /// Single-opcode overload, which avoids allocating a params array.
        /// </summary>
        void EnsureCommandsAreAllowed(CommandOpcode opcode);

        /// <summary>
        /// Get maximum time required to send an LL packet.
        /// </summary>
        ushort GetMaxPacketTime(ushort requestedOctets);

        /// <summary>
        /// Legacy scanning, as an alternative to the extended scan commands in IHciLayer.
        /// </summary>
        Task<HciStatusResponse> SetLegacyScanEnableAsync(bool enable, bool duplicateBleFiltering, CancellationToken cancellationToken);
        /// <summary>
        /// Vendor command that reads which security credentials the controller supports.
        /// </summary>
        Task<SupportedSecurityCredentialsResponse> JalvivikGetSupportedCredentialsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Proximity commands
        /// </summary>
        /// <param name="data"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ProximityCommandResponse> SendHciProximityCommandAsync(byte[] data, CancellationToken cancellationToken);

        /// <summary>
        /// PIC commands
        /// </summary>
        Task<PicCommandResponse> SendHciPicCommandAsync(byte[] data, CancellationToken cancellationToken);
    }
}
