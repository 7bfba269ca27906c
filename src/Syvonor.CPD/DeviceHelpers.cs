namespace Syvonor.CPD
{
  /// <summary>
  /// Helper functions that can be used when working with devices
  /// </summary>
  public static class DeviceHelpers
  {
    #region Public Members

    /// <summary>
    /// Gets a string that describes the available-reason
    /// </summary>
    /// <param name="reason">The reason</param>
    /// <returns>A string that describes the given reason</returns>
    public static string GetStdAvailableReasonText(AvailableReason reason)
    {
      // Any value not listed, including every available state, falls to the default text "Is
      // available".
      switch (reason)
      {
        case AvailableReason.Unknown:
          return "Unknown";

        case AvailableReason.InvalidDevice:
          return "Invalid device";

        case AvailableReason.AlreadyConnected:
          return "Already connected";

        default:
          return "Is available";
      }
    }

    #endregion Public Members
  }
}
