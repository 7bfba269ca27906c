using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.GATT.Domain
{
  /// <summary>
  /// Defines a GATT service.
  /// </summary>
  /// <seealso cref="Syvonor.GATT.Domain.GattEntityBase" />
  /// <seealso cref="Syvonor.GATT.Domain.IService" />
  /// <seealso cref="System.IEquatable{IService}" />
  public class Service : GattEntityBase, IService
  {
    /// <summary>
    /// Callers only ever see these lists through the collection properties and the Add methods
    /// below.
    /// </summary>
    private List<IService> _includedServices;
    private List<ICharacteristic> _characteristics;

    /// <summary>
    /// Initializes a new instance of the <see cref="Service"/> class.
    /// </summary>
    /// <param name="serviceType">Type of the service.</param>
    /// <param name="uuid">The uuid of the service.</param>
    public Service(ServiceType serviceType, Uuid uuid) : base(default(AttributeHandle), uuid)
    {
      ServiceType = serviceType;
      _includedServices = new List<IService>();
      _characteristics = new List<ICharacteristic>();
    }

    /// <summary>
    /// Gets or sets the handle.
    /// </summary>
    /// <value></value>
    [NotNull]
    public AttributeHandle StartHandle { get; set; }

    /// <summary>
    /// Gets or sets the end group handle.
    /// </summary>
    /// <value></value>
    [NotNull]
    public AttributeHandle ServiceEndHandle { get; set; }

    /// <summary>
    /// Gets or sets the type of the service.
    /// </summary>
    /// <value></value>
    public ServiceType ServiceType { get; }

    /// <summary>
    /// Looked up on every access; the instance keeps no logger of its own.
    /// </summary>
    private static ILogger Logger
    {
      get { return LogManager.GetLogger<Service>(); }
    }

    /// <summary>
    /// Gets the included services.
    /// </summary>
    /// <value>The included services.</value>
    [NotNull]
    public ServiceCollection IncludedServices
    {
      [DebuggerStepThrough]
      get { return new ServiceCollection(_includedServices); }
      // The list constructor copies the incoming items, so later changes to the caller's
      // collection do not reach this service. A null value throws here.
      set { _includedServices = new List<IService>(value); }
    }

    /// <summary>
    /// Gets the characteristics.
    /// </summary>
    /// <value>The characteristics.</value>
    [NotNull]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public CharacteristicsCollection Characteristics
    {
      [DebuggerStepThrough]
      get { return new CharacteristicsCollection(_characteristics); }
      // The list constructor copies the incoming items, so later changes to the caller's
      // collection do not reach this service. A null value throws here.
      set { _characteristics = new List<ICharacteristic>(value); }
    }

    /// <summary>
    /// Equalses the specified other.
    /// </summary>
    /// <param name="other">The other.</param>
    /// <returns>
    ///   <c>true</c> if [is equal to] [the specified other]; otherwise, <c>false</c>.
    /// </returns>
    public bool Equals(IService other)
    {
      // Only a Service instance can match. Another IService implementation with the same Uuid and
      // Handle compares unequal.
      var service = other as Service;

      return service != null && Equals(service);
    }

    /// <summary>
    /// Determines whether the specified object is equal to this instance.
    /// </summary>
    /// <param name="other">The object to compare.</param>
    /// <returns>
    ///   <c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    protected bool Equals(Service other)
    {
      if (other == null)
      {
        return false;
      }
      // Identity is Uuid plus Handle alone. StartHandle, ServiceEndHandle, ServiceType and the
      // child lists are ignored. Under the include constructor, Handle is the include handle, so
      // an include entry never equals the service definition it points at.
      return Uuid == other.Uuid && Handle == other.Handle;
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns>
    ///   <c>true</c> if the specified object  is equal to the current object; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      // The runtime types must match exactly, so a subclass instance never equals a plain Service
      // here.
      if (obj.GetType() != GetType())
      {
        return false;
      }
      return Equals((Service)obj);
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current <see cref="T:System.Object"/>.
    /// </returns>
    public override int GetHashCode()
    {
      
        // Must use the same fields as Equals. A null Uuid contributes 0, so a Handle hashing to 1
        // with a null Uuid gives 397.
        return (Handle.GetHashCode() * 397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
      
    }

    /// <summary>
    /// Implements the == operator.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>
    /// The result of the operator.
    /// </returns>
    public static bool operator ==(Service left, Service right)
    {
      // The static object.Equals returns true when both sides are null and false when only one is.
      // Otherwise it calls the override above.
      return Equals(left, right);
    }

    /// <summary>
    /// Implements the != operator.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>
    /// The result of the operator.
    /// </returns>
    public static bool operator !=(Service left, Service right)
    {
      return !Equals(left, right);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Service"/> class.
    /// </summary>
    /// <param name="serviceHandle">The service handle.</param>
    /// <param name="serviceEndHandle">The service end handle.</param>
    /// <param name="serviceType">Type of the service.</param>
    /// <param name="uuid">The uuid of the service.</param>
    public Service(AttributeHandle serviceHandle, AttributeHandle serviceEndHandle, ServiceType serviceType,
      Uuid uuid) : base(serviceHandle, uuid)
    {
      // For a declared service the base Handle and StartHandle are the same value.
      StartHandle = serviceHandle;
      ServiceEndHandle = serviceEndHandle;
      ServiceType = serviceType;
      _includedServices = new List<IService>();
      _characteristics = new List<ICharacteristic>();

      // The guard skips TryGetKnownName and the argument formatting when debug output is off.
      if (Logger.IsDebugEnabled)
        Logger.Debug("Instantiating GATT {0}(Uuid: {1} ({2}))", GetType().Name, TryGetKnownName(), Uuid);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Service"/> class.
    /// </summary>
    /// <param name="includeHandle">The include service handle.</param>
    /// <param name="serviceStartHandle">The service group handle.</param>
    /// <param name="serviceEndHandle">The service end group handle.</param>
    /// <param name="serviceType">Type of the service.</param>
    /// <param name="uuid">The uuid of the service.</param>
    public Service(AttributeHandle includeHandle, AttributeHandle serviceStartHandle, AttributeHandle serviceEndHandle, ServiceType serviceType,
            Uuid uuid) : base(includeHandle, uuid)
    {
      // Handle holds the include declaration, while StartHandle and ServiceEndHandle describe the
      // range of the included service.
      StartHandle = serviceStartHandle;
      ServiceEndHandle = serviceEndHandle;
      ServiceType = serviceType;
      _includedServices = new List<IService>();
      _characteristics = new List<ICharacteristic>();

      if (Logger.IsDebugEnabled)
        Logger.Debug("Instantiating GATT Include Service {0}(Uuid: {1} ({2}))", GetType().Name, TryGetKnownName(), Uuid);
    }


    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    [ExcludeFromCodeCoverage]
    public override string ToString()
    {
      return string.Format("Uuid: {0} ({1}), ServiceType: {2}, StartHandle: {3}, EndHandle: {4}", TryGetKnownName(),
        Uuid, ServiceType, StartHandle, ServiceEndHandle);
    }

    /// <summary>
    /// Adds the characteristic.
    /// </summary>
    /// <param name="characteristic">The characteristic.</param>
    public void AddCharacteristic(ICharacteristic characteristic)
    {
      // The argument must implement ICharacteristicEx so its owning service can be set. The add
      // runs first, so a failing cast still leaves the characteristic in the list.
      _characteristics.Add(characteristic);
      (characteristic as ICharacteristicEx).SetService(this);
    }

    /// <summary>
    /// Adds the include service.
    /// </summary>
    /// <param name="includedService">The included service.</param>
    public void AddIncludedService(IService includedService)
    {
      // Nulls and duplicates are accepted as given, and the order of adds is kept.
      _includedServices.Add(includedService);
    }
  }
}
