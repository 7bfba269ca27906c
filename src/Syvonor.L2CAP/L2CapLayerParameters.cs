namespace Syvonor.L2CAP
{
    public static class L2CapLayerParameters
    {
        /// <summary>
        /// The smallest SDU and PDU size an LE channel may announce, in octets.
        /// </summary>
        public const ushort MinimumMaximumOctetCount = 23;
    }
}
