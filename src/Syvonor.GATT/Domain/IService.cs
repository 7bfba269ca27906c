using System;
using JetBrains.Annotations;
using Syvonor.Core.Domain;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// A Service, it contains both characteristics and services
  /// </summary>
  /// <seealso cref="Syvonor.GATT.Domain.IGattEntityBase" />
  /// <seealso cref="System.IEquatable{IService}" />
  public interface IService : IGattEntityBase, IEquatable<IService>
  {

    /// <summary>
    /// Gets or sets the start handle.
    /// </summary>
    /// <value></value>
    [NotNull]
    AttributeHandle StartHandle { get; set; }

    /// <summary>
    /// Gets or sets the group end handle.
    /// </summary>
    /// <value></value>
    [NotNull]
    AttributeHandle ServiceEndHandle { get; set; }

    /// <summary>
    /// Gets or sets the type of the service.
    /// </summary>
    /// <value></value>
    ServiceType ServiceType { get; }
    
    /// <summary>
    /// Adds the characteristic.
    /// </summary>
    /// <param name="characteristic">The characteristic.</param>
    void AddCharacteristic(ICharacteristic characteristic);

    /// <summary>
    /// Adds the include service.
    /// </summary>
    /// <param name="includedService">The included service.</param>
    void AddIncludedService(IService includedService);

    /// <summary>
    /// Gets or sets the included services.
    /// </summary>
    /// <value>The linked services.</value>
    [NotNull]
    ServiceCollection IncludedServices { get; set; }

    /// <summary>
    /// Gets or sets the characteristics.
    /// </summary>
    /// <value>The characteristics.</value>
    [NotNull]
    CharacteristicsCollection Characteristics { get; set; }
  }

  
}
