namespace Syvonor.ATT
{
    /// <summary>
    /// Protocol size limits for the attribute protocol; values are in bytes.
    /// </summary>
    public static class AttConsts
    {
        public static readonly int MinMTUSize = 23; // Spec 5.0 Vol 3 Part A pp54
        public static readonly int MaxMTUSize = 517; // Spec 5.0 Vol 3 Part A pp54
        /// <summary>
        /// Opcode byte plus a two-byte handle, so a handle-based payload gets MTU minus 3 bytes.
        /// </summary>
        public static readonly int AttHeaderSize = 3; // From opcode to end of MTU payload 
    }
}
