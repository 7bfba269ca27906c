using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT
{
  /// <summary>
  /// Creates a new instance of a GATT entity
  /// </summary>
  public interface IGattEntityFactory
  {
    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <param name="serviceHandle">The service start handle.</param>
    /// <param name="serviceEndHandle">The service end handle.</param>
    /// <param name="serviceType">Type of the service.</param>
    /// <param name="parseUuid">An async function to parse the uuid.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A <see cref="IService"/>.</returns>
    Task<IService> CreateServiceAsync(AttributeHandle serviceHandle, AttributeHandle serviceEndHandle, ServiceType serviceType,
      Func<Task<Uuid>> parseUuid, CancellationToken cancellationToken);

    /// <summary>
    /// Creates the include service.
    /// </summary>
    /// <param name="includeHandle">The include handle.</param>
    /// <param name="serviceStartHandle">The service start handle.</param>
    /// <param name="serviceEndHandle">The service end handle.</param>
    /// <param name="serviceType">Type of the service.</param>
    /// <param name="parseUuid">An async function to parse the uuid.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A <see cref="IService"/>.</returns>
    Task<IService> CreateIncludeServiceAsync(AttributeHandle includeHandle, AttributeHandle serviceStartHandle, AttributeHandle serviceEndHandle, ServiceType serviceType,
      Func<Task<Uuid>> parseUuid, CancellationToken cancellationToken);

    /// <summary>
    /// Creates the characteristic.
    /// </summary>
    /// <param name="properties">The properties.</param>
    /// <param name="handle">The characteristic handle.</param>
    /// <param name="valueHandle">The value handle.</param>
    /// <param name="parseUuid">A function to parse the uuid.</param>
    /// <returns>A <see cref="ICharacteristic"/>.</returns>
    ICharacteristic CreateCharacteristic(CharProperties properties, AttributeHandle handle,
      AttributeHandle valueHandle, Func<Uuid> parseUuid);

    /// <summary>
    /// Creates the descriptor.
    /// </summary>
    /// <param name="handle">The descriptor handle.</param>
    /// <param name="parseUuid">A function to parse the uuid.</param>
    /// <returns>A <see cref="IDescriptor"/>.</returns>
    IDescriptor CreateDescriptor(AttributeHandle handle, Func<Uuid> parseUuid);
  }
}
