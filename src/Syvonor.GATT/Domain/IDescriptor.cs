using System;
using System.ComponentModel;
using JetBrains.Annotations;
using Syvonor.ATT;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// A GATT Descriptor
  /// </summary>
  /// <seealso cref="Syvonor.GATT.Domain.IGattEntityBase" />
  public interface IDescriptor : IGattEntityBase, IEquatable<IDescriptor>
  {

    /// <summary>
    /// Gets the permissions.
    /// </summary>
    /// <value></value>
    AttributePermissions Permissions { get;}

    /// <summary>
    /// Gets the parent characteristic.
    /// </summary>
    /// <value></value>
    ICharacteristic Characteristic { get; }

    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <returns></returns>
    [CanBeNull]
    byte[] GetValue();

    /// <summary>
    /// Sets the value.
    /// </summary>
    /// <param name="value">The value.</param>
    void SetValue(byte[] value);
    
    /// <summary>
    /// Gets or sets the size of the required encryption key in this descriptor.
    /// </summary>
    /// <value>
    /// The size of the required key.
    /// </value>
    int RequiredKeySize { get; set; }
  }

  /// <summary>
  /// Interface allowing the completion of this descriptor initialization
  /// (this is explicitly excluded from interface <see cref="IDescriptor"/> to
  /// prevent external modification of this).
  /// </summary>
  public interface IDescriptorEx : IDescriptor, IGattEntityBase, IEquatable<IDescriptor>
  {
    /// <summary>
    /// Sets the characteristic.
    /// </summary>
    /// <param name="characteristic">The characteristic.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    void SetCharacteristic(ICharacteristic characteristic);
  }
}
