using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// Decodes one response packet (opcode first) and completes the waiter with the result.
    /// </summary>
    public delegate void AttResponseHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle);
}
