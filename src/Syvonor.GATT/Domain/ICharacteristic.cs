using System;
using System.ComponentModel;
using JetBrains.Annotations;
using Syvonor.ATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// A characteristic of a service
  /// </summary>
  /// <seealso cref="IGattEntityBase" />
  public interface ICharacteristic : IGattEntityBase, IEquatable<ICharacteristic>
  {
    /// <summary>
    /// Adds the descriptor.
    /// </summary>
    /// <param name="descriptor">The descriptor.</param>
    void AddDescriptor(IDescriptor descriptor);

    /// <summary>
    /// Inserts the descriptor.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="descriptor">The descriptor.</param>
    void InsertDescriptor(int index, IDescriptor descriptor);

    /// <summary>
    /// Gets the descriptors for this characteristic.
    /// </summary>
    /// <returns>A DescriptorCollection.</returns>
    DescriptorCollection GetDescriptors();

    /// <summary>
    /// Gets the descriptor.
    /// </summary>
    /// <param name="uuid">The uuid.</param>
    /// <returns>IDescriptor.</returns>
    [CanBeNull]
    IDescriptor GetDescriptor(Uuid uuid);

    /// <summary>
    /// Gets the properties of this characteristic
    /// </summary>
    /// <value></value>
    CharProperties Properties { get; }

    /// <summary>
    /// Gets the permissions.
    /// </summary>
    /// <value></value>
    AttributePermissions Permissions { get; }
    
    /// <summary>
    /// Gets the service this characteristic is part of.
    /// </summary>
    /// <value></value>
    IService Service { get; }

    /// <summary>
    /// Gets the value of  this characteristic.
    /// </summary>
    /// <returns></returns>
    [CanBeNull]
    byte[] GetValue();

    /// <summary>
    /// Sets the value of  this characteristic
    /// </summary>
    /// <param name="value">The byte array containing the value.</param>
    void SetValue(byte[] value);

    /// <summary>
    /// Gets the CCCD helper.
    /// </summary>
    /// <value>The CCCD helper.</value>
    CccdHelper CccdHelper { get; }

    /// <summary>
    /// Gets a value indicating whether this instance has any descriptors.
    /// </summary>
    /// <value></value>
    bool AnyDescriptors { get; }

    /// <summary>
    /// Gets or sets the descriptors.
    /// </summary>
    /// <value>The descriptors.</value>
    DescriptorCollection Descriptors { get; set; }
    /// <summary>
    /// Gets or sets the extended properties.
    /// </summary>
    /// <value>The extended properties.</value>
    CharacteristicExtendedProperties? ExtendedPropertieses { get; set; }

    /// <summary>
    /// Gets the properties as string.
    /// </summary>
    /// <returns>System.String.</returns>
    [CanBeNull]
    string GetPropertiesAsString();

    /// <summary>
    /// Gets a value indicating whether characteristic is readable.
    /// </summary>
    /// <value><c>true</c> if readable; otherwise, <c>false</c>.</value>
    bool CanRead { get; }
    /// <summary>
    /// Gets a value indicating whether characteristic is writable.
    /// </summary>
    /// <value><c>true</c> if writable; otherwise, <c>false</c>.</value>
    bool CanWrite { get; }
    /// <summary>
    /// Gets a value indicating whether characteristic is writable without response.
    /// </summary>
    /// <value><c>true</c> if writable; otherwise, <c>false</c>.</value>
    bool CanWriteWithoutResponse { get; }

    /// <summary>
    /// Gets a value indicating whether characteristic is writable with or without response.
    /// </summary>
    /// <value><c>true</c> if writable; otherwise, <c>false</c>.</value>
    bool CanWriteAny { get; }
    /// <summary>
    /// Gets a value indicating whether characteristic is notifier.
    /// </summary>
    /// <value><c>true</c> if notifier; otherwise, <c>false</c>.</value>
    bool CanNotify { get; }
    /// <summary>
    /// Gets a value indicating whether characteristic is indicator.
    /// </summary>
    /// <value><c>true</c> if indicator; otherwise, <c>false</c>.</value>
    bool CanIndicate { get; }
    /// <summary>
    /// Gets a value indicating whether characteristic has extended propereties.
    /// </summary>
    /// <value><c>true</c> if extended properties; otherwise, <c>false</c>.</value>
    bool HasExtendedProperties { get; }
    /// <summary>
    /// Gets the handle.
    /// </summary>
    /// <value></value>
    AttributeHandle ValueHandle { get; set; }
    /// <summary>
    /// Gets the descriptor group handle.
    /// </summary>
    /// <value></value>
    AttributeHandle? DescriptorStartHandle { get; }
    /// <summary>
    /// Gets the descriptor group end handle.
    /// </summary>
    /// <value></value>
    AttributeHandle? DescriptorEndHandle { get; }
    /// <summary>
    /// Gets or sets the size of the required encryption key for this characteristic.
    /// </summary>
    /// <value>
    /// The size of the required key.
    /// </value>
    int RequiredKeySize { get; set; }
  }

  /// <summary>
  /// Extended characteristic methods
  /// </summary>
  /// <seealso cref="Syvonor.GATT.Domain.ICharacteristic" />
  public interface ICharacteristicEx : ICharacteristic
  {
    /// <summary>
    /// Sets the descriptor handles.
    /// </summary>
    /// <param name="startHandle">The start handle.</param>
    /// <param name="endHandle">The end handle.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    void SetDescriptorHandles(AttributeHandle startHandle, AttributeHandle endHandle);

    /// <summary>
    /// Sets the no descriptor handles.
    /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      void SetNoDescriptorHandles();

    /// <summary>
    /// Sets the service.
    /// </summary>
    /// <param name="service">The service.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    void SetService(IService service);
  }
}
