/*
 * Models one GATT characteristic: its property flags, permissions, handles, a lock-guarded value
 * and an ordered list of descriptors. One constructor serves locally defined characteristics with
 * a default handle and optional extended properties. The other serves characteristics whose
 * handles are known, and gives each instance an object id used in log lines. The explicitly
 * implemented ICharacteristicEx members let owning code attach the service and record the
 * descriptor handle range after construction. Equality and hashing depend only on Uuid and Handle,
 * and a CccdHelper bound to this instance answers notification and indication state from the
 * descriptors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.ATT;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.GATT.Domain
{
    public class Characteristic : GattEntityBase, ICharacteristicEx
    {
        /// <summary>
        /// Static, so one lock serialises value reads and writes across every Characteristic
        /// instance, not just this one.
        /// </summary>
        private static readonly object _valueLock = new object();

        private byte[] _value;

        private List<IDescriptor> _descriptors;
        private IService _service;

        [SuppressMessage("ReSharper", "ConvertToAutoPropertyWithPrivateSetter")]
        [SuppressMessage("ReSharper", "ArrangeTypeMemberModifiers")]
        private static ILogger Logger => LogManager.GetLogger<Characteristic>();
        /// <summary>
        /// Set only by the handle-based constructor; instances made through the first constructor
        /// keep 0 and show that id in their log lines.
        /// </summary>
        private readonly long _objectId;
        private CharacteristicExtendedProperties? _extendedProperties;
        private readonly CccdHelper _cccdHelper;

        public Characteristic(Uuid uuid, CharProperties properties, AttributePermissions permissions): base(new AttributeHandle(),uuid)
        {
            Properties = properties;
            Permissions = permissions;
            _descriptors = new List<IDescriptor>();
            // The helper only stores this reference; it looks at the descriptors later, when first
            // asked.
            _cccdHelper = new CccdHelper(this, Logger);
            // With the ExtendedProperties flag the extended properties start as None; without it
            // they stay null, so null means the characteristic declares none.
            if (properties.HasFlag(CharProperties.ExtendedProperties))
            {
                _extendedProperties = CharacteristicExtendedProperties.None;
            }
            else
            {
                _extendedProperties = null;
            }
        }

        public void AddDescriptor(IDescriptor descriptor)
        {
            _descriptors.Add(descriptor);
        }

        public void InsertDescriptor(int index, IDescriptor descriptor)
        {
            // List.Insert throws ArgumentOutOfRangeException when index is negative or greater
            // than the current count.
            _descriptors.Insert(index, descriptor);
        }

        public DescriptorCollection GetDescriptors()
        {
            return new DescriptorCollection(_descriptors);
        }


        public IDescriptor GetDescriptor(Uuid uuid)
        {
            // Returns the first descriptor whose Uuid matches, or null when none does.
            return _descriptors.Find(d => d.Uuid == uuid);
            
        }

        void ICharacteristicEx.SetService(IService service)
        {
            _service = service;
        }

        public byte[] GetValue()
        {
            lock (_valueLock)
            {
                // The lock guards only the field read; the caller receives the stored array
                // itself, so changes to its contents happen outside the lock.
                return _value;
            }
        }

        public void SetValue(byte[] value)
        {
            lock (_valueLock)
            {
                _value = value;
            }
        }

        public CccdHelper CccdHelper => _cccdHelper;

        public CharProperties Properties { get; }
        public AttributePermissions Permissions { get; }

        public AttributeHandle ValueHandle { get; set; }
        public AttributeHandle? DescriptorStartHandle { get;private set; }
        public AttributeHandle? DescriptorEndHandle { get;private set; }
        /// <summary>
        /// Depends on the recorded handle range, not on the descriptor list, so it is false until
        /// SetDescriptorHandles runs, even if descriptors were added.
        /// </summary>
        public bool AnyDescriptors { [DebuggerStepThrough] get => DescriptorStartHandle.HasValue; }
        public DescriptorCollection Descriptors
        {
            [DebuggerStepThrough]
            get => new DescriptorCollection(_descriptors);
            // The setter copies the given items into a new list, so later changes to the passed
            // collection do not reach this characteristic.
            set => _descriptors = new List<IDescriptor>(value);
        }

        public CharacteristicExtendedProperties? ExtendedPropertieses
        {
            [DebuggerStepThrough]
            get => _extendedProperties;
            set => _extendedProperties = value;
        }

        public IService Service => _service;

        /// <summary>
        /// Permissions are not set here and keep their default value, and the extended properties
        /// stay null whatever the flags are.
        /// </summary>
        public Characteristic(CharProperties properties, AttributeHandle handle, AttributeHandle valueHandle, Uuid uuid): base(handle,uuid)
        {
            Properties = properties;
            ValueHandle = valueHandle;
            _descriptors = new List<IDescriptor>();
            _objectId = GlobalObjectId.GetObjectId(this);
            _cccdHelper = new CccdHelper(this, Logger);

            if (Logger.IsDebugEnabled)
            {
                DebugLog($"Instantiating GATT {GetType().Name}(Uuid: {TryGetKnownName()} ({Uuid})) Handle: {handle}, Value Handle: {valueHandle} : 0x{_objectId:X4}");
            }
        }

        public bool CanRead => Properties.HasFlag(CharProperties.Read);
        public bool CanWrite => Properties.HasFlag(CharProperties.Write);
        public bool CanWriteWithoutResponse => Properties.HasFlag(CharProperties.WriteWithoutResponse);
        /// <summary>
        /// True when either write flag is set.
        /// </summary>
        public bool CanWriteAny => Properties.HasFlag(CharProperties.Write) || Properties.HasFlag(CharProperties.WriteWithoutResponse);
        public bool CanNotify => Properties.HasFlag(CharProperties.Notify);
        public bool CanIndicate => Properties.HasFlag(CharProperties.Indicate);
        public bool HasExtendedProperties => Properties.HasFlag(CharProperties.ExtendedProperties);

        public int RequiredKeySize { get; set; }

        /// <summary>
        /// Builds a compact flag list. For example, Read with Notify gives "R|N", Write alone gives
        /// "WR", WriteWithoutResponse alone gives "W", and no flags give an empty string.
        /// </summary>
        public string GetPropertiesAsString()
        {
            List<string> list = new List<string>();
            if (Properties.HasFlag(CharProperties.Broadcast))
                list.Add("B");
            if (Properties.HasFlag(CharProperties.Read))
                list.Add("R");
            if (Properties.HasFlag(CharProperties.WriteWithoutResponse))
                list.Add("W");
            if (Properties.HasFlag(CharProperties.Write))
                list.Add("WR");
            if (Properties.HasFlag(CharProperties.Notify))
                list.Add("N");
            if (Properties.HasFlag(CharProperties.Indicate))
                list.Add("I");
            if (Properties.HasFlag(CharProperties.AuthenticatedSignedWrites))
                list.Add("SW");
            if (Properties.HasFlag(CharProperties.ExtendedProperties))
                list.Add("Ext");
            return string.Join("|", list);
        }

        public bool Equals(ICharacteristic other)
        {
            var temp = other as Characteristic;
            // Implementations of ICharacteristic that are not Characteristic never compare equal.
            return temp != null ? this.Equals(temp) : false;
        }

        protected bool Equals(Characteristic other)
        {
            if (other == null)
                return false;
            return Uuid == other.Uuid && Handle == other.Handle;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so through this overload a subclass instance never
            // equals a base instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Characteristic)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same two fields that Equals uses. unchecked lets the multiplication
                // wrap instead of throwing, and a null Uuid contributes 0.
                return (Handle.GetHashCode() * 397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Characteristic left, Characteristic right)
        {
            // object.Equals handles the null and same-reference cases before calling the virtual
            // Equals(object), so two null operands compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(Characteristic left, Characteristic right)
        {
            return !Equals(left, right);
        }

        void ICharacteristicEx.SetDescriptorHandles(AttributeHandle startHandle, AttributeHandle endHandle)
        {
            // Equal handles are accepted; they describe a range holding a single descriptor.
            if (startHandle.Value > endHandle.Value)
            {
                throw new ArgumentException("startHandle must be less or equal to endHandle");
            }
            DescriptorStartHandle = startHandle;
            DescriptorEndHandle = endHandle;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        void ICharacteristicEx.SetNoDescriptorHandles()
        {
            // Clearing both handles makes AnyDescriptors false.
            DescriptorStartHandle = null;
            DescriptorEndHandle = null;
        }

        private void ApiDebugLog(string methodName, string message)
        {
            if (Logger.IsDebugEnabled)
            {
                // The id is formatted with at least two hex digits here, while ToString and the
                // constructor log use four.
                var id = "[" + _objectId.ToString("X2") + "]";
                var msg = id + methodName + "(" + message + ")";
                Logger.Debug(msg);
            }
        }

        private void DebugLog(string message)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("[" + _objectId.ToString("X2") + "]" + message);
            }
        }

        private void ErrorLog(string message)
        {
            Logger.Error("[" + _objectId.ToString("X2") + "]" + message);
        }

        private void ErrorLog(Exception ex, string message)
        {
            Logger.Error(ex, "[" + _objectId.ToString("X2") + "]" + message);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Uuid: {TryGetKnownName()} ({Uuid}), Properties: {Properties}, Handle: {Handle}, ValueHandle: {ValueHandle}, ObjectId: 0x{_objectId:X4}";
        }
    }
}
