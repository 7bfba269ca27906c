namespace Syvonor.HCI
{
    public static class HciConsts
    {
        /// <summary>
        /// 'Changeable' constant
        /// </summary>
        public const ushort MaxHciPacketSize = 255;

        /// <summary>
        /// 'Changeable' constant
        /// </summary>
        public const int MaxNumberOfHighPriorityConnections = 2;
    }
}
