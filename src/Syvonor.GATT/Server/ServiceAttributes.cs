using System;
using JetBrains.Annotations;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
  /// <summary>
  /// Available service changed indications or notifications
  /// </summary>
  public enum SubscribeOptions
  {
    /// <summary>
    /// Disables notifications or indications
    /// </summary>
    Disable = 0,
    /// <summary>
    /// Enables notification
    /// </summary>
    Notify = 1,
    /// <summary>
    /// Enables indications
    /// </summary>
    Indicate = 2
  }

  /// <summary>
  /// Features supported by the client
  /// </summary>
  [Flags]
  public enum ClientSupportedFeaturesOptions
  {
    /// <summary>
    /// No features supported
    /// </summary>
    NoFeatures = 0,
    None = NoFeatures,
    /// <summary>
    /// Supports robust caching
    /// </summary>
    RobustCaching = 0x01,
    /// <summary>
    /// Supports enhanced ATT bearer
    /// </summary>
    EnhancedAttBearer = 0x02,
    /// <summary>
    /// Supports multiple handle value notifications
    /// </summary>
    MultipleHandleValueNotifications = 0x04,
    /// <summary>
    /// Supports all features.
    /// </summary>
    All = RobustCaching | EnhancedAttBearer | MultipleHandleValueNotifications
  }

  /// <summary>
  /// Client awarness state
  /// </summary>
  public enum ClientChangeAwareOptions
  {
    /// <summary>
    /// In awrness
    /// </summary>
    Aware = 0,
    ChangeAware = Aware,
    /// <summary>
    /// Change since last awareness
    /// </summary>
    PendingAware = 1,
    IsChangeUnawareButRobustCachingSupported = PendingAware,
    /// <summary>
    /// Out of awareness
    /// </summary>
    Unaware = 2,
    ChangeUnaware = Unaware
  }
}
