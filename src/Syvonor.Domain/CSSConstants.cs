namespace Syvonor.Domain
{
    /// <summary>
    /// Constants for the Core Specification Supplement (CSS).
    /// </summary>
    public static class CSSConstants
    {
        /// <summary>
        /// The connection interval in microseconds.
        /// </summary>
        public static readonly uint ConnectionIntervalMicroseconds = 1250;
    }
}
