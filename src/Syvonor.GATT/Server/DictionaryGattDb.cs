/*
 * Lays out services as a table of GattEntry records indexed by handle and derives a hash over that
 * table. Create walks the services in list order, takes handles from CurrentHandle one at a time,
 * fills the entries and writes the assigned handles back onto the service, characteristic and
 * descriptor objects. Include declarations get placeholders, which a second pass fills once every
 * service's range is known. CalculateDatabaseHash feeds the byte stream from AggregateDatatoHash
 * to an AES CMAC, so a change in handles, types or declaration values changes the hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Syvonor.ATT;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
    public class DictionaryGattDb
    {
        /// <summary>
        /// Sparse: only assigned handles have keys, and the indexer returns null for the rest.
        /// </summary>
        private readonly Dictionary<int, GattEntry> _handles;
        private ushort _currentHandle = 1; // handle using 0 is reserved, next handle is 1

        public DictionaryGattDb()
        {
            _handles = new Dictionary<int, GattEntry>();
        }

        /// <summary>
        /// A fixed 0x10000, the size of the 16-bit handle space, no matter how many entries exist.
        /// </summary>
        public int Length
        {
            get { return 0x10000; }
        }

        /// <summary>
        /// Next free handle. Create advances it with each allocation, and AggregateDatatoHash scans
        /// only below it, so setting it by hand changes both.
        /// </summary>
        public ushort CurrentHandle
        {
            get { return _currentHandle; }
            set { _currentHandle = value; }
        }

        public GattEntry this[int handle]
        {
            get
            {
                GattEntry entry;
                if (_handles.TryGetValue(handle, out entry))
                {
                    return entry;
                }

                return null;
            }
            // Also writes the slot number into the entry's Handle, which keeps entry and key in
            // step whenever an entry is replaced.
            set
            {
                _handles[handle] = value;
                value.Handle = (ushort)handle;
            }
        }

        /// <summary>
        /// Leaves CurrentHandle unchanged, so later allocations continue after the old highest
        /// handle.
        /// </summary>
        public void Clear()
        {
            _handles.Clear();
        }

        /// <summary>
        /// Handles come out contiguous and in order: the service declaration, its include
        /// declarations, then for each characteristic its declaration, its value, an optional CCCD,
        /// optional extended properties and its descriptors. For example, a primary service with
        /// one notifiable characteristic and no other descriptors takes handles 1 (service), 2
        /// (declaration), 3 (value) and 4 (CCCD), so its end handle is 4 and the next service
        /// starts at 5.
        /// </summary>
        public static DictionaryGattDb Create(List<IService> services, IAttributeAccess attributeAccess)
        {
            var db = new DictionaryGattDb();

            /*
             * GATT database creates an ordered collection of “attributes”
             * ordered by handle (from 0x0001 to 0xFFFF)
             * https://www.bluetooth.com/specifications/assigned-numbers/service-discovery
             */
            var attPendingIncludedServices = new List<ushort>();
            // The service declaration handle is reserved before the children are laid out but
            // filled in only after them, because its entry needs the end handle.
            foreach (var srv in services)
            {
                //The rules for the Service Definition are as follows:
                //• There is exactly one service definition for every service exposed by the server.
                //• The service definition has a handle and a UUID.
                //• Multiple Included Service Declaration
                //• Multiple Characteristic Definitions
                //• Multiple Descriptors

                #region Service Declaration
                var serviceDeclaration = db.CurrentHandle++;

                #endregion

                #region Included Service Declarations
                // primary services can also include services not currently known, so we have to add these later
                foreach (var incSrv in srv.IncludedServices)
                {
                    var includeDeclaration = db.CurrentHandle++;
                    attPendingIncludedServices.Add(includeDeclaration);
                    // Placeholder with a zero range, because the included service may come later
                    // in the list and have no handles yet; GattEntityBase lets the second pass
                    // find that service again.
                    db[includeDeclaration] = GattEntry.IncludedService(incSrv.Uuid, 0, 0);
					db[includeDeclaration].GattEntityBase = incSrv;
                }
                #endregion

                #region Characteristics

                // GATT service discovery: 4.2.2.3-5
                foreach (var chr in srv.Characteristics)
                {
                    // Declaration and value take consecutive handles, and the declaration entry
                    // records the value handle.
                    var characteristicDeclaration = db.CurrentHandle++;
                    var characteristicValueDeclaration = db.CurrentHandle++;
                    db[characteristicDeclaration] = GattEntry.CharacteristicDefinition(characteristicValueDeclaration, chr.Properties, chr.Uuid);
                    db[characteristicValueDeclaration] = GattEntry.CharacteristicValue(chr.Uuid, chr.Permissions,
                        chr.GetValue(), -1, false, chr.RequiredKeySize);

                    // The characteristic object gets its handles here; CccdDb later keys
                    // subscriptions on its ValueHandle.
                    chr.Handle = new AttributeHandle(characteristicDeclaration);
                    chr.ValueHandle = new AttributeHandle(characteristicValueDeclaration);
					db[characteristicDeclaration].GattEntityBase = chr;
					db[characteristicValueDeclaration].GattEntityBase = chr;
					// Value, CCCD, extended-properties and descriptor entries get attributeAccess,
					// but declaration entries do not.
					db[characteristicValueDeclaration].AttributeAccess = attributeAccess;

                    // A CCCD is added only for characteristics that can notify or indicate.
                    if (chr.CanNotify || chr.CanIndicate)
                    {
                        var clientCharacteristicConfigurationDescriptor = db.CurrentHandle++;
                        db[clientCharacteristicConfigurationDescriptor] = GattEntry.ClientCharacteristicConfigurationDescriptor();
                        db[clientCharacteristicConfigurationDescriptor].GattEntityBase = chr;
                        db[clientCharacteristicConfigurationDescriptor].AttributeAccess = attributeAccess;
                    }

                    // Both the flag and a value are needed before the extended-properties
                    // descriptor is emitted.
                    if (chr.HasExtendedProperties && chr.ExtendedPropertieses.HasValue)
                    {
                        var extendedPropertiesDescriptor = db.CurrentHandle++;
                        db[extendedPropertiesDescriptor] = GattEntry.CharacteristicExtendedPropertiesDescriptor(chr.ExtendedPropertieses.Value);
                        db[extendedPropertiesDescriptor].GattEntityBase = chr;
                        db[extendedPropertiesDescriptor].AttributeAccess = attributeAccess;
                    }

                    foreach (var desc in chr.Descriptors)
                    {
                        var characteristicDescriptor = db.CurrentHandle++;
                        db[characteristicDescriptor] = GattEntry.CharacteristicDescriptor(desc.Uuid, desc.Permissions, desc.GetValue(), -1, false);
                        db[characteristicDescriptor].GattEntityBase = desc;
                        db[characteristicDescriptor].AttributeAccess = attributeAccess;
                        desc.Handle = new AttributeHandle(characteristicDescriptor);
                    }
                }
                #endregion

                // ordering requirement
                var serviceEnd = (ushort)(db.CurrentHandle - 1);

                // serviceEnd is the last handle this service used, or the declaration itself when
                // the service has no includes or characteristics.
                if (srv.ServiceType == ServiceType.Primary)
                {
                    db[serviceDeclaration] = GattEntry.PrimaryService(serviceEnd, srv.Uuid);
                }
                else
                {
                    db[serviceDeclaration] = GattEntry.SecondaryService(serviceEnd, srv.Uuid);
                }

                // Handle and StartHandle both point at the declaration handle.
                srv.StartHandle = new AttributeHandle(serviceDeclaration);
                srv.Handle = srv.StartHandle;
                srv.ServiceEndHandle = new AttributeHandle(serviceEnd);
                db[serviceDeclaration].GattEntityBase = srv;
            }

            // update included services now all handles are known
            foreach (var includeHandle in attPendingIncludedServices)
            {
                // Reads the range that the first loop wrote onto the included service object,
                // which happens only if that same object is in services.
                var srv = (db[includeHandle].GattEntityBase as IService);
                // Replacing the entry through the indexer drops the placeholder, so GattEntityBase
                // has to be set again on the new entry.
                db[includeHandle] = GattEntry.IncludedService(srv.Uuid, srv.StartHandle.Value, srv.ServiceEndHandle.Value);
                db[includeHandle].GattEntityBase = srv;
            }

            return db;
        }

        public DatabaseHash CalculateDatabaseHash()
        {
            /*
             * GATT database hash: 7.3
             * https://www.bluetooth.com/specifications/assigned-numbers/service-discovery
             * Only read values which are declared on connection level, because we don't know value on GATT server level
             * To keep things exchangeable, we've made a default connection here so servers can easily reproduce the hash.
             */
            var data = AggregateDatatoHash();

            // CMac over AesEngine gives a 16-byte tag, the length that DatabaseHash requires.
            var mac = new CMac(new AesEngine());
            var key = new KeyParameter(new byte[16]);
            mac.Init(key);
            mac.BlockUpdate(data, 0, data.Length);
            var res = new byte[16];
            mac.DoFinal(res, 0);
            // The tag's byte order is reversed before it is wrapped.
            Array.Reverse(res);
            return new DatabaseHash(res);
        }

        public byte[] AggregateDatatoHash()
        {
            var conn = new ConnectionHandle((ushort)0x0EFF);

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Gaps are skipped, and handles at or above CurrentHandle are never visited.
            for (ushort i = 1; i < CurrentHandle; i++)
            {
                var e = this[i];
                if (e != null)
                {
                    // Declaration-like entries contribute their handle, their type and, when
                    // GetValue succeeds, their value; an error code leaves only the handle and
                    // type.
                    if (e.Type == GattConsts.Uuids.PrimaryServiceUuid ||
                        e.Type == GattConsts.Uuids.SecondaryServiceUuid ||
                        e.Type == GattConsts.Uuids.IncludeServiceUuid ||
                        e.Type == GattConsts.Uuids.CharacteristicUuid ||
                        e.Type == GattConsts.Uuids.CharacteristicExtendedPropertiesUuid)
                    {
                        // i is a ushort, so BinaryWriter writes it as two little-endian bytes; the
                        // type and value bytes that follow are written raw, with no length prefix.
                        bw.Write(i);
                        bw.Write(e.Type.ToByteArray());
                        byte[] val;
                        if (e.GetValue(conn, out val) == AttErrorCode.Success)
                        {
                            bw.Write(val);
                        }
                    }
                    else if (e.Type == GattConsts.Uuids.CccdUuid ||
                        e.Type == GattConsts.Uuids.CharacteristicUserDescriptionUuid ||
                        e.Type == GattConsts.Uuids.ServerCharacteristicConfigurationUuid ||
                        e.Type == GattConsts.Uuids.CharacteristicFormatUuid ||
                        e.Type == GattConsts.Uuids.CharacteristicAggregateFormatUuid)
                    {
                        // These descriptor types contribute only their handle and type;
                        // characteristic values and any other entry types are left out of the hash
                        // input.
                        bw.Write(i);
                        bw.Write(e.Type.ToByteArray());
                    }
                }
            }
            return ms.ToArray();
        }
    }
}
