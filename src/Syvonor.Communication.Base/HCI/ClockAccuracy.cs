namespace Syvonor.Communication.Base.HCI
{
    /// <summary>
    /// Clock accuracy ranges
    /// BT core spec, vol 2, part E, 7.8.3 LE Create Connection command.
    /// </summary>
    public enum ClockAccuracy : byte
    {
        /// <summary>
        /// Accuracy range with 500 part per million.
        /// </summary>
        Accuracy500Ppm = 0x00,

        /// <summary>
        /// Accuracy range with 250 part per million.
        /// </summary>
        Accuracy250Ppm = 0x01,

        /// <summary>
        /// Accuracy range with 150 part per million.
        /// </summary>
        Accuracy150Ppm = 0x02,

        /// <summary>
        /// Accuracy range with 100 part per million.
        /// </summary>
        Accuracy100Ppm = 0x03,

        /// <summary>
        /// Accuracy range with 75 part per million.
        /// </summary>
        Accuracy75Ppm = 0x04,

        /// <summary>
        /// Accuracy range with 50 part per million.
        /// </summary>
        Accuracy50Ppm = 0x05,

        /// <summary>
        /// Accuracy range with 30 part per million.
        /// </summary>
        Accuracy30Ppm = 0x06,

        /// <summary>
        /// Accuracy range with 20 part per million.
        /// </summary>
        Accuracy20Ppm = 0x07
    }
}
