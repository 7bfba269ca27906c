namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// The type of a GATT service
  /// </summary>
  public enum ServiceType
  {
    /// <summary>
    /// Unknown service type
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Primary service
    /// </summary>
    Primary = 1,
    /// <summary>
    /// Secondary service
    /// </summary>
    Secondary = 2
  }
}
