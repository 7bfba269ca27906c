using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// An instance that describes a GATT entity
  /// </summary>
  public interface IGattEntityBase
  {
    /// <summary>
    /// Gets the uuid (a universally unique identifier) of this GATT entity.
    /// </summary>
    /// <value></value>
    Uuid Uuid { get;  }
    
    /// <summary>
    /// Gets or sets the handle of this GATT entity.
    /// </summary>
    /// <value></value>
     AttributeHandle Handle { get; set; }
  }
}
