/*
 * Type of IL2CapLayer.PreProcessReceivedData, mapping a channel id and payload to new bytes.
 */
namespace Syvonor.Communication.Base.L2CAP
{
    public delegate byte[] PreProcessReceivedDataDelegate(ushort channelId, byte[] data);
}
