/*
 * Holds one remote device's address, its optional 16-byte IRK, LTK and CSRK, an 8-byte RAND with
 * EDIV, and several pairing and GATT state values, and converts them to and from a versioned byte
 * blob. Every constructor except the parameterless one sets _initialized, and most getters call
 * CheckInitialized, so an empty instance throws until ReadXml fills it. The blob,
 * SerializationInfo and XML paths all go through DeviceIdentityVersionAdapter. On input, the
 * adapter parses data into a temporary instance whose fields are copied over. On output,
 * GetObjectData, WriteXml and ToBlob ask it to write this instance. ContentFlags records which
 * values are present; the field constructor computes it, and WriteXml computes it again before
 * each save.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;
using Syvonor.CPD.Exceptions;
using Syvonor.Domain;
using Syvonor.GATT.Server;

namespace Syvonor.CPD.Device
{
	/// <summary>
	/// ISerializable stores the whole identity as one Version5 blob under the key "di", and
	/// IXmlSerializable stores the same blob Base64-encoded in a "blob" attribute, so both formats
	/// share the adapter's binary layout.
	/// </summary>
	[Serializable]
	public class DeviceIdentity : ISerializable, IXmlSerializable
	{
		/// <summary>
		/// False after the parameterless constructor and briefly during ReadXml; while it is false,
		/// CheckInitialized throws.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _initialized;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Address _address;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private byte[] _irk;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private byte[] _ltk;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private byte[] _csrk;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ushort _ediv;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private byte[] _rand;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Address _localAddress;

		/// <summary>
		/// Blob format version this identity was built with; CreateFromKnownValues sets the
		/// adapter's latest version, and the copying constructors take it from their source.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int _loadedVersion;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _authenticated;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _secureConnections;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _bondingUsed;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private LePrivacyMode _privacyMode;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ClientSupportedFeaturesOptions _clientSupportedFeaturesOptions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _serviceChangedSubsciption;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private DatabaseHash _databaseHash;

		/// <summary>
		/// Set only by constructors, ReadXml and WriteXml, so later changes to
		/// ServiceChangedSubscription or DatabaseHash are not reflected here until WriteXml
		/// recomputes it.
		/// </summary>
		private DiContentFlags _contentFlags;

		/// <summary>
		/// These three locks are static, so all DeviceIdentity instances share them; each one
		/// guards the reads and writes of one settable field.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly object _clientSupportedFeaturesOptionsLock = new object();

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly object _serviceChangedSubscriptionLock = new object();

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly object _databaseHashLock = new object();

		public Address Address
		{
			get
			{
				CheckInitialized();
				return _address;
			}
		}

		/// <summary>
		/// Returns a fresh array copy, so callers cannot alter the stored key; null when no IRK is
		/// held. Ltk, Rand and Csrk behave the same way.
		/// </summary>
		public byte[] Irk
		{
			get
			{
				CheckInitialized();
				return _irk?.ToArray();
			}
		}

		public byte[] Ltk
		{
			get
			{
				CheckInitialized();
				return _ltk?.ToArray();
			}
		}

		public byte[] Rand
		{
			get
			{
				CheckInitialized();
				return _rand?.ToArray();
			}
		}

		public ushort Ediv
		{
			get
			{
				CheckInitialized();
				return _ediv;
			}
		}

		public byte[] Csrk
		{
			get
			{
				CheckInitialized();
				return _csrk?.ToArray();
			}
		}

		public int LoadedVersion
		{
			get
			{
				CheckInitialized();
				return _loadedVersion;
			}
		}

		public Address LocalAddress
		{
			get
			{
				CheckInitialized();
				return _localAddress;
			}
		}

		public bool Authenticated
		{
			get
			{
				CheckInitialized();
				return _authenticated;
			}
		}

		public bool SecureConnections
		{
			get
			{
				CheckInitialized();
				return _secureConnections;
			}
		}

		/// <summary>
		/// The setter is private and skips CheckInitialized, so constructors can assign flags
		/// whether or not _initialized is set yet.
		/// </summary>
		public DiContentFlags ContentFlags
		{
			get
			{
				CheckInitialized();
				return _contentFlags;
			}
			private set => _contentFlags = value;
		}


		/// <summary>
		/// The presence checks test the field directly instead of the copying getter, so they
		/// allocate nothing.
		/// </summary>
		public bool HasIrk
		{
			get
			{
				CheckInitialized();
				return _irk != null;
			}
		}

		public bool HasLtk
		{
			get
			{
				CheckInitialized();
				return _ltk != null;
			}
		}

		public bool HasRand
		{
			get
			{
				CheckInitialized();
				return _rand != null;
			}
		}

		public bool HasCsrk
		{
			get
			{
				CheckInitialized();
				return _csrk != null;
			}
		}

		/// <summary>
		/// False when none of LTK, RAND and IRK is present, otherwise whatever BondingUsed holds;
		/// for example, an identity holding only a CSRK gives false even with bonding used. On an
		/// uninitialized instance the Has getters throw.
		/// </summary>
		public bool CanBeUsedForBonding
		{
			get
			{
				if ((!HasLtk && !HasRand) && !HasIrk)
				{
					return false;
				}

				return BondingUsed;
			}
		}

		public bool BondingUsed
		{
			get
			{
				CheckInitialized();
				return _bondingUsed;
			}
		}

		public LePrivacyMode PrivacyMode
		{
			get
			{
				CheckInitialized();
				return _privacyMode;
			}

			// Refused while IsOnResolvingList is true, so the mode cannot change for an entry
			// placed on the resolving list; the flag must be cleared first.
			set
			{
				CheckInitialized();

				if (IsOnResolvingList)
				{
					throw new InvalidOperationException("DeviceIdentity is on Resolving List");
				}

				_privacyMode = value;
			}
		}

		public ClientSupportedFeaturesOptions ClientSupportedFeatures
		{
			get
			{
				CheckInitialized();

				lock (_clientSupportedFeaturesOptionsLock)
				{
					return _clientSupportedFeaturesOptions;
				}
			}

			set
			{
				CheckInitialized();

				lock (_clientSupportedFeaturesOptionsLock)
				{
					_clientSupportedFeaturesOptions = value;
				}
			}
		}

		public bool ServiceChangedSubscription
		{
			get
			{
				CheckInitialized();

				lock (_serviceChangedSubscriptionLock)
				{
					return _serviceChangedSubsciption;
				}
			}

			set
			{
				CheckInitialized();

				lock (_serviceChangedSubscriptionLock)
				{
					_serviceChangedSubsciption = value;
				}
			}
		}

		public DatabaseHash DatabaseHash
		{
			get
			{
				CheckInitialized();

				lock (_databaseHashLock)
				{
					return _databaseHash;
				}
			}

			set
			{
				CheckInitialized();

				lock (_databaseHashLock)
				{
					_databaseHash = value;
				}
			}
		}


		/// <summary>
		/// Plain auto-property with no initialization check or lock; no constructor and not ReadXml
		/// copies it, and equality ignores it, so each new instance starts false.
		/// </summary>
		public bool IsOnResolvingList { get; set; }

		/// <summary>
		/// XmlSerializer needs a parameterless constructor for IXmlSerializable types; the instance
		/// stays unusable until ReadXml runs.
		/// </summary>
		public DeviceIdentity()
		{
			_initialized = false;
		}

		/// <summary>
		/// An uninitialized source is rejected before its getters are touched, since they would
		/// throw from CheckInitialized. Key arrays come back copied from the getters and are copied
		/// once more with ToArray. ContentFlags is taken from the source, not recomputed.
		/// </summary>
		public DeviceIdentity(DeviceIdentity instance)
		{
			if (instance == null)
			{
				throw new ArgumentNullException("instance");
			}

			if (!instance._initialized)
			{
				throw new InvalidOperationException("Cannot copy an uninitialized identity");
			}

			_address = Address.FromAddress(instance.Address);
			_ediv = instance.Ediv;
			_irk = instance.HasIrk ? instance.Irk.ToArray() : null;
			_ltk = instance.HasLtk ? instance.Ltk.ToArray() : null;
			_rand = instance.HasRand ? instance.Rand.ToArray() : null;
			_csrk = instance.HasCsrk ? instance.Csrk.ToArray() : null;
			_localAddress = Domain.Address.FromAddress(instance.LocalAddress);
			_loadedVersion = instance.LoadedVersion;

			ContentFlags = instance.ContentFlags;

			_authenticated = instance.Authenticated;
			_secureConnections = instance.SecureConnections;
			_serviceChangedSubsciption = instance.ServiceChangedSubscription;
			_bondingUsed = instance.BondingUsed;
			_privacyMode = instance.PrivacyMode;
			_clientSupportedFeaturesOptions = instance.ClientSupportedFeatures;
			_databaseHash = instance.DatabaseHash;
			_initialized = true;
		}

		/// <summary>
		/// The adapter parses the blob into a temporary instance, whose fields are copied here; the
		/// arrays read through its getters are already copies. ContentFlags and _loadedVersion are
		/// whatever the adapter recorded, not recomputed.
		/// </summary>
		public DeviceIdentity(byte[] blob)
		{
			if (blob == null)
			{
				throw new ArgumentNullException("blob");
			}

			var adapter = new DeviceIdentityVersionAdapter();
			var deviceIdentity = adapter.CreateFromBlob(blob);

			_address = deviceIdentity._address;
			_ediv = deviceIdentity.Ediv;
			_rand = deviceIdentity.Rand;
			_irk = deviceIdentity.Irk;
			_ltk = deviceIdentity.Ltk;
			_csrk = deviceIdentity.Csrk;
			_localAddress = deviceIdentity.LocalAddress;
			_loadedVersion = deviceIdentity._loadedVersion;
			ContentFlags = deviceIdentity.ContentFlags;
			_authenticated = deviceIdentity.Authenticated;
			_secureConnections = deviceIdentity.SecureConnections;
			_serviceChangedSubsciption = deviceIdentity.ServiceChangedSubscription;
			_bondingUsed = deviceIdentity.BondingUsed;
			_privacyMode = deviceIdentity.PrivacyMode;
			_clientSupportedFeaturesOptions = deviceIdentity.ClientSupportedFeatures;
			_databaseHash = deviceIdentity.DatabaseHash;
			_initialized = true;
		}

		/// <summary>
		/// Each key may be null, but a present one must have the exact size; for example, a 15-byte
		/// ltk throws ArgumentException naming "ltk". Input arrays are copied, so the caller may
		/// reuse them afterwards.
		/// </summary>
		public DeviceIdentity
		(
			Address address,
			UInt16 ediv,
			byte[] irk,
			byte[] ltk,
			byte[] rand,
			byte[] csrk,
			Domain.Address localAddress,
			bool authenticated,
			bool secureConnections,
			bool serviceChangedSubscription,
			bool bondingUsed,
			int loadedVersion,
			LePrivacyMode privacyMode,
			ClientSupportedFeaturesOptions csf,
			DatabaseHash dbHash
		)
		{
			// address is required, we can accept null IRK, null LTK, null RAND
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}

			if (irk != null && irk.Length != 16)
			{
				throw new ArgumentException("Must be 16 bytes", "irk");
			}

			if (ltk != null && ltk.Length != 16)
			{
				throw new ArgumentException("Must be 16 bytes", "ltk");
			}

			if (rand != null && rand.Length != 8)
			{
				throw new ArgumentException("Must be 8 bytes", "rand");
			}

			if (csrk != null && csrk.Length != 16)
			{
				throw new ArgumentException("Must be 16 bytes", "csrk");
			}

			// localAddress is checked only after the key sizes, so a wrong-sized key is reported
			// before a missing local address.
			_localAddress = localAddress ?? throw new ArgumentNullException("localAddress");
			_address = Address.FromAddress(address);
			_ediv = ediv;
			_rand = rand != null ? rand.ToArray() : null;
			_irk = irk != null ? irk.ToArray() : null;
			_ltk = ltk != null ? ltk.ToArray() : null;
			_csrk = csrk != null ? csrk.ToArray() : null;
			_loadedVersion = loadedVersion;
			_authenticated = authenticated;
			_secureConnections = secureConnections;
			_serviceChangedSubsciption = serviceChangedSubscription;
			_bondingUsed = bondingUsed;
			_privacyMode = privacyMode;
			_clientSupportedFeaturesOptions = csf;
			_databaseHash = dbHash;
			// _initialized must be true before ComputeContentFlags runs; otherwise it returns None
			// and the stored flags would not even claim an address.
			_initialized = true;
			ContentFlags = ComputeContentFlags();
		}


		/// <summary>
		/// Reads the blob that GetObjectData stored under "di". If the entry is missing, GetValue
		/// throws SerializationException, and SafeGetArrayType hands the adapter an empty array
		/// instead.
		/// </summary>
		public DeviceIdentity(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			var adapter = new DeviceIdentityVersionAdapter();
			var deviceIdentity = adapter.CreateFromBlob(SafeGetArrayType(info, "di"));

			_address = deviceIdentity._address;
			_ediv = deviceIdentity.Ediv;
			_rand = deviceIdentity.Rand;
			_irk = deviceIdentity.Irk;
			_ltk = deviceIdentity.Ltk;
			_csrk = deviceIdentity.Csrk;
			_localAddress = deviceIdentity.LocalAddress;
			_loadedVersion = deviceIdentity._loadedVersion;
			ContentFlags = deviceIdentity.ContentFlags;
			_authenticated = deviceIdentity.Authenticated;
			_secureConnections = deviceIdentity.SecureConnections;
			_serviceChangedSubsciption = deviceIdentity.ServiceChangedSubscription;
			_bondingUsed = deviceIdentity.BondingUsed;
			_privacyMode = deviceIdentity.PrivacyMode;
			_clientSupportedFeaturesOptions = deviceIdentity.ClientSupportedFeatures;
			_databaseHash = deviceIdentity.DatabaseHash;
			_initialized = true;
		}


		/// <summary>
		/// Same as the field constructor, but stamps the adapter's latest version number instead of
		/// taking one from the caller.
		/// </summary>
		public static DeviceIdentity CreateFromKnownValues
		(
			Address address,
			UInt16 ediv,
			byte[] irk,
			byte[] ltk,
			byte[] rand,
			byte[] csrk,
			Address localAddress,
			bool authenticated,
			bool secureConnections,
			bool serviceChangedSubscription,
			bool bondingUsed,
			LePrivacyMode privacyMode,
			ClientSupportedFeaturesOptions csf,
			DatabaseHash dbHash
		)
		{
			var latestVersion = DeviceIdentityVersionAdapter.GetLatestVersionNumber();
			return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, localAddress, authenticated, secureConnections, serviceChangedSubscription, bondingUsed, latestVersion, privacyMode, csf, dbHash);
		}

		#region Serializing methods

		/// <summary>
		/// Always writes Version5, whatever _loadedVersion is, and uses the stored ContentFlags
		/// without recomputing them.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			var adapter = new DeviceIdentityVersionAdapter();
			var blob = adapter.ToBlob(this, DeviceIdentityBlobVersion.Version5);
			info.AddValue("di", blob);
		}


		#endregion

		#region IXmlSerializable members

		/// <summary>
		/// No schema is supplied; null is the usual return for IXmlSerializable.
		/// </summary>
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Consumes one node and needs an element with a "blob" attribute; a non-element node or a
		/// missing attribute raises InvalidDeviceIdentityException, and malformed Base64 raises
		/// FormatException from Convert. Parsing goes through the blob constructor.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			var n = XNode.ReadFrom(reader) as XElement;

			if (n == null)
			{
				throw new InvalidDeviceIdentityException("Invalid DeviceIdentity xml object");
			}

			var blobAttr = n.Attribute("blob");

			if (blobAttr == null)
			{
				throw new InvalidDeviceIdentityException("Invalid DeviceIdentity xml object. Blob is missing");
			}

			var deviceIdentity = new DeviceIdentity(Convert.FromBase64String(blobAttr.Value));
			_initialized = false;
			_address = deviceIdentity._address;
			_ediv = deviceIdentity.Ediv;
			_rand = deviceIdentity.Rand;
			_irk = deviceIdentity.Irk;
			_ltk = deviceIdentity.Ltk;
			_csrk = deviceIdentity.Csrk;
			_localAddress = deviceIdentity.LocalAddress;
			_loadedVersion = deviceIdentity._loadedVersion;
			// These booleans come from the parsed ContentFlags rather than from the parsed
			// instance's own properties. Bonding is set to used whatever the blob held.
			_authenticated = deviceIdentity.ContentFlags.HasFlag(DiContentFlags.Authenticated);
			_secureConnections = deviceIdentity.ContentFlags.HasFlag(DiContentFlags.SecureConnections);
			_serviceChangedSubsciption = deviceIdentity.ContentFlags.HasFlag(DiContentFlags.ServiceChangedSubscription);
			_bondingUsed = true;
			_privacyMode = deviceIdentity.PrivacyMode;
			_clientSupportedFeaturesOptions = deviceIdentity.ClientSupportedFeatures;
			_databaseHash = deviceIdentity.DatabaseHash;
			ContentFlags = deviceIdentity.ContentFlags;
			_initialized = true;
		}


		/// <summary>
		/// ContentFlags is refreshed from the current fields first, so settable values such as
		/// ServiceChangedSubscription and DatabaseHash appear in the saved flags. The Version5 blob
		/// is then written as a Base64 attribute on the element the caller opened.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			CheckInitialized();
			ContentFlags = ComputeContentFlags();
			var blob = ToBlob(DeviceIdentityBlobVersion.Version5);
			writer.WriteAttributeString("blob", Convert.ToBase64String(blob));
		}

		#endregion

		/// <summary>
		/// Defaults to Version5 and throws when uninitialized; each call builds a new adapter.
		/// </summary>
		public byte[] ToBlob(DeviceIdentityBlobVersion saveVersion = DeviceIdentityBlobVersion.Version5)
		{
			CheckInitialized();
			var adapter = new DeviceIdentityVersionAdapter();
			return adapter.ToBlob(this, saveVersion);
		}

		/// <summary>
		/// Builds flags from the current fields. For example, an unauthenticated identity with an
		/// IRK and LTK but no RAND, CSRK or hash gives HasAddress | HasIrk | HasLtk. HasRandAndEdiv
		/// depends only on RAND being present, and an uninitialized instance gives None.
		/// </summary>
		private DiContentFlags ComputeContentFlags()
		{
			var flags = DiContentFlags.None;

			if (_initialized)
			{
				flags |= DiContentFlags.HasAddress;

				if (HasIrk)
				{
					flags |= DiContentFlags.HasIrk;
				}

				if (HasCsrk)
				{
					flags |= DiContentFlags.HasCsrk;
				}

				if (HasLtk)
				{
					flags |= DiContentFlags.HasLtk;
				}

				if (HasRand)
				{
					flags |= DiContentFlags.HasRandAndEdiv;
				}

				if (Authenticated)
				{
					flags |= DiContentFlags.Authenticated;
				}

				if (SecureConnections)
				{
					flags |= DiContentFlags.SecureConnections;
				}

				if (ServiceChangedSubscription)
				{
					flags |= DiContentFlags.ServiceChangedSubscription;
				}

				if (DatabaseHash != null)
				{
					flags |= DiContentFlags.HasDatabaseHash;
				}
			}

			return flags;
		}

		/// <summary>
		/// Only SerializationException becomes an empty array; any other exception propagates to
		/// the caller.
		/// </summary>
		private static byte[] SafeGetArrayType(SerializationInfo info, string name)
		{
			try
			{
				return (byte[])info.GetValue(name, typeof(byte[]));
			}
			catch (SerializationException)
			{
				return new byte[0];
			}
		}

		private void CheckInitialized()
		{
			if (!_initialized)
			{
				throw new InvalidOperationException("DeviceIdentity not initialized");
			}
		}

		/// <summary>
		/// A hash mismatch returns false before any field comparison. Authenticated,
		/// SecureConnections and ServiceChangedSubscription are compared only through
		/// _contentFlags, and DatabaseHash only through the hash. Two-argument Equals calls here
		/// resolve to the static object.Equals.
		/// </summary>
		private bool Equals(DeviceIdentity other)
		{
			return GetHashCode() == other.GetHashCode()
				&& Equals(_address, other._address)
				&& Equals(_localAddress, other._localAddress)
				&& SameBytes(_irk, other._irk)
				&& SameBytes(_ltk, other._ltk)
				&& SameBytes(_csrk, other._csrk)
				&& SameBytes(_rand, other._rand)
				&& _ediv == other._ediv
				&& _bondingUsed == other._bondingUsed
				&& Equals(_privacyMode, other._privacyMode)
				&& Equals(_clientSupportedFeaturesOptions, other._clientSupportedFeaturesOptions)
				&& _contentFlags == other._contentFlags;
		}

		/// <summary>
		/// Null matches only null; otherwise the arrays are compared element by element, so two
		/// distinct arrays with the same bytes match.
		/// </summary>
		private static bool SameBytes(byte[] a, byte[] b)
		{
			return a == null ? b == null : b != null && a.SequenceEqual(b);
		}

		/// <summary>
		/// Null and other types give false, and the same reference gives true without computing any
		/// hash.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			return obj is DeviceIdentity other && Equals(other);
		}

		/// <summary>
		/// All uninitialized instances hash to 3339. Otherwise, starting from 524269, each field is
		/// folded in as hash = hash * 397 ^ fieldHash, with null references adding 0; unchecked
		/// lets overflow wrap instead of throwing.
		/// </summary>
		public override int GetHashCode()
		{
			if (!_initialized)
			{
				return 3339;
			}

			unchecked
			{
				var hashCode = (int)524269;
				hashCode = (hashCode * 397) ^ (_address != null ? _address.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (_irk != null ? _irk.ComputeHash() : 0);
				hashCode = (hashCode * 397) ^ (_ltk != null ? _ltk.ComputeHash() : 0);
				hashCode = (hashCode * 397) ^ (_csrk != null ? _csrk.ComputeHash() : 0);
				hashCode = (hashCode * 397) ^ (int)_ediv;
				hashCode = (hashCode * 397) ^ (_rand != null ? _rand.ComputeHash() : 0);
				hashCode = (hashCode * 397) ^ (_localAddress != null ? _localAddress.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ _bondingUsed.GetHashCode();
				hashCode = (hashCode * 397) ^ _privacyMode.GetHashCode();
				hashCode = (hashCode * 397) ^ _clientSupportedFeaturesOptions.GetHashCode();
				hashCode = (hashCode * 397) ^ (_databaseHash != null ? _databaseHash.Value.ComputeHash() : 0);
				hashCode = (hashCode * 397) ^ ContentFlags.GetHashCode();
				return hashCode;
			}
		}

		/// <summary>
		/// Calls the static object.Equals: two nulls are equal, one null is unequal, and otherwise
		/// the Equals override above decides.
		/// </summary>
		public static bool operator ==(DeviceIdentity left, DeviceIdentity right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(DeviceIdentity left, DeviceIdentity right)
		{
			return !Equals(left, right);
		}

		/// <summary>
		/// Shows only the address, so no key bytes appear in the text.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			if (_initialized)
			{
				return $"Address: {_address}";
			}

			return "Not initialized";
		}
	}
}
