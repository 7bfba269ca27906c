/*
 * Stores and restores a paired device's bonding record (peer address, keys, local address and GATT
 * state) as a versioned, encrypted byte blob. CreateFromBlob decrypts the blob through Format,
 * checks the header and version byte, and hands the buffer to the matching per-version adapter to
 * read the body; it then checks the footer. ToBlob picks an adapter by the requested version, and
 * that adapter builds the whole blob (header, random filler, flag-driven body and footer) before
 * encrypting it through Format. Only the version 4 and 5 adapters can write, and CreateFromBlob
 * reads versions 2 to 5. CreateFromConnectedDeviceIdentity builds an identity from a live pairing
 * result without touching bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Helpers;
using Syvonor.Domain;
using Syvonor.GATT.Server;
using Syvonor.HCI.Manager.Event;
using Syvonor.SMP;

namespace Syvonor.CPD.Device
{
    public class DeviceIdentityVersionAdapter
    {
        /// <summary>
        /// Adapters are keyed by the version byte stored in the blob. For a version missing here,
        /// GetVersionAdapter returns null, and both callers turn that into
        /// IdentityVersionException. The adapters hold only constants, so one instance per version
        /// serves every call.
        /// </summary>
        private readonly Dictionary<int, IVersionAdapter> _versionAdapters = new Dictionary<int, IVersionAdapter>
        {
            [1]                       = new Version1Adapter(),
            [2]                       = new Version2Adapter(),
            [3]                       = new Version3Adapter(),
            [4]                       = new Version4Adapter(),
            [5]                       = new Version5Adapter()
        };

        /// <summary>
        /// Count of leading bytes that Format leaves unencrypted. With the value 2, only the ushort
        /// header stays plain, and the version byte after it lies inside the encrypted part, so
        /// CreateFromBlob must decrypt before it can read the version.
        /// </summary>
        private const int HeaderPlusVersionLength = 2;
                        
        
        /// <summary>
        /// Written as the first two bytes by every writing adapter, and stays plain after Format;
        /// CreateFromBlob checks it first after decryption.
        /// </summary>
        private const UInt16 HEADER         = 0x4944;
        /// <summary>
        /// Written last, after the adapter's body. Because it is checked right after ReadFromBlob,
        /// reading a body with the wrong layout will usually fail here.
        /// </summary>
        private const UInt16 FOOTER         = 0x4449;

        /// <summary>
        /// Stamped on identities built by CreateFromConnectedDeviceIdentity and returned by
        /// GetLatestVersionNumber. ToBlob's default parameter names version 5 separately, so
        /// changing this constant does not change that default.
        /// </summary>
        private const byte SAVE_VERSION = 5;
        
        private const byte OLDEST_SUPPORTED_VERSION = 2;

        /// <summary>
        /// The steps run in order: decrypt, header, version, adapter body, footer. A null blob
        /// throws ArgumentNullException outside the try. Version problems surface as
        /// IdentityVersionException unchanged. Every other failure, including the header and footer
        /// InvalidDeviceIdentityException and any Format error, is wrapped in a new
        /// InvalidDeviceIdentityException with the original as inner exception.
        /// </summary>
        public DeviceIdentity CreateFromBlob(byte[] blob)
        {
            if (blob == null)
            {
                throw new ArgumentNullException(nameof(blob));
            }

            try
            {
                // Format decrypts everything after the first two bytes, so the buffer now holds
                // header, version and body in plain form.
                var bb = new ByteBuffer(Format(blob, false));

                var header = bb.ReadUshort();
                if (header != HEADER)
                {
                    throw new InvalidDeviceIdentityException("Unknown DeviceIdentity object");
                }

                var deviceIdentityVersionId = bb.ReadByte();
                // Example: a version byte of 1 fails here with the no-longer-supported message. A
                // version byte of 6 passes this check but has no adapter, so it fails at the next
                // one.
                if (deviceIdentityVersionId < OLDEST_SUPPORTED_VERSION)
                {
                    throw new IdentityVersionException("DeviceIdentity version {0} is no longer supported. Must be version {1} or higher",
                                                       deviceIdentityVersionId, OLDEST_SUPPORTED_VERSION);
                }

                var adapter = GetVersionAdapter(deviceIdentityVersionId);
                if (adapter == null)
                {
                    throw new IdentityVersionException("Unsupported DeviceIdentity version {0}",
                                                       deviceIdentityVersionId);
                }

                // The adapter starts reading just after the version byte and must leave the
                // position at the footer.
                var identity = adapter.ReadFromBlob(bb);

                var footer = bb.ReadUshort();
                if (footer != FOOTER)
                {
                    throw new InvalidDeviceIdentityException("Unknown DeviceIdentity object");
                }

                return identity;
            }
            catch (IdentityVersionException versionException)
            {
                // Rethrows the version exception with its original stack trace, so callers receive
                // it as is rather than wrapped by the general handler below.
                ExceptionDispatchInfo.Capture(versionException).Throw();
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidDeviceIdentityException("Invalid DeviceIdentity object", ex);
            }
        }

        /// <summary>
        /// Copies a pairing result into a DeviceIdentity stamped with SAVE_VERSION. Keys the
        /// connection lacks stay null, and present ones are converted with ToArray.
        /// SecureConnections is true only for the SecureConnections pairing method. Local address,
        /// privacy mode, client features, the service changed subscription and the database hash
        /// come from the caller, not from the connection.
        /// </summary>
        public static DeviceIdentity CreateFromConnectedDeviceIdentity(ConnectedDeviceIdentity connectedDeviceIdentity,
                                                                       Address localAddress, LePrivacyMode privacyMode,
                                                                       ClientSupportedFeaturesOptions csf,
                                                                       bool serviceChangedSubscription,
                                                                       DatabaseHash dbHash)
        {
            if (connectedDeviceIdentity == null)
            {
                throw new ArgumentNullException(nameof(connectedDeviceIdentity));
            }

            var address = Address.FromAddress(connectedDeviceIdentity.Address);

            var ediv = connectedDeviceIdentity.Ediv;
            var irk = connectedDeviceIdentity.HasIrk ? connectedDeviceIdentity.Irk.ToArray() : null;
            var ltk = connectedDeviceIdentity.HasLtk ? connectedDeviceIdentity.Ltk.ToArray() : null;
            var rand = connectedDeviceIdentity.HasRand ? connectedDeviceIdentity.Rand.ToArray() : null;
            var csrk = connectedDeviceIdentity.HasCsrk ? connectedDeviceIdentity.Csrk.ToArray() : null;
            var authenticated = connectedDeviceIdentity.Authenticated;
            var secureConnections = connectedDeviceIdentity.PairingMethod == PairingType.SecureConnections;
            var bondingUsed = connectedDeviceIdentity.BondingUsed;

            return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, localAddress, authenticated, secureConnections,
                                      serviceChangedSubscription,
                                      bondingUsed, SAVE_VERSION,
                                      privacyMode, csf, dbHash);
        }

        /// <summary>
        /// The chosen adapter produces the complete blob, including header, footer and encryption.
        /// The version 1 to 3 adapters throw NotSupportedException, and a version with no adapter
        /// throws IdentityVersionException. The enum is cast to byte for the lookup, so its numeric
        /// values must match the table keys.
        /// </summary>
        public byte[] ToBlob(DeviceIdentity deviceIdentity, DeviceIdentityBlobVersion saveVersion = DeviceIdentityBlobVersion.Version5)
        {
            if (deviceIdentity == null)
            {
                throw new ArgumentNullException(nameof(deviceIdentity));
            }
            
            var version = GetVersionAdapter((byte)saveVersion);
            if (version == null)
            {
                throw new IdentityVersionException("Cannot find Version-Adapter for version {0}", saveVersion);
            }

            return version.WriteToBlob(deviceIdentity);
        }

        public static int GetLatestVersionNumber()
        {
            return SAVE_VERSION;
        }
                        
        /// <summary>
        /// Readers call this right after reading the flags. Address and LTK are always required;
        /// Rand and EDIV are required only when needRandAndEdiv is set, as the version 2 and 3
        /// readers do. Any bit in 0xFE00 (bits 9 to 15) is refused once the earlier checks pass,
        /// for example 0x0400. Versions 2 to 4 read the flags from a single byte, so for them that
        /// last check cannot trip.
        /// </summary>
        private static void ValidateContentFlagsVersion(DiContentFlags flags, bool needRandAndEdiv)
        {
            if (!flags.HasFlag(DiContentFlags.HasAddress))
            {
                throw new InvalidDeviceIdentityException("DeviceIdentity is incomplete. Need address");
            }

            if (!flags.HasFlag(DiContentFlags.HasLtk))
            {
                throw new InvalidDeviceIdentityException("DeviceIdentity is incomplete. Need LTK");
            }

            if (needRandAndEdiv && !flags.HasFlag(DiContentFlags.HasRandAndEdiv))
            {
                throw new InvalidDeviceIdentityException("DeviceIdentity is incomplete. Need Rand and EDIV");
            }            

            if (((ushort)flags & 0xFE00) != 0)
            {
                throw new InvalidDeviceIdentityException("DeviceIdentity is incomplete. Unknown flags");
            }
        }        
        
        /// <summary>
        /// Returns null rather than throwing for an unknown version; CreateFromBlob and ToBlob each
        /// raise their own IdentityVersionException message.
        /// </summary>
        private IVersionAdapter GetVersionAdapter(int version)
        {
            IVersionAdapter adapter;
            if (!_versionAdapters.TryGetValue(version, out adapter))
            {
                return null;
            }

            return adapter;
        }

        /// <summary>
        /// Each implementation owns one blob version. ReadFromBlob starts right after the version
        /// byte and stops before the footer, while WriteToBlob produces the complete encrypted
        /// blob, header and footer included.
        /// </summary>
        private interface IVersionAdapter
        {
            byte[] WriteToBlob(DeviceIdentity deviceIdentity);
            DeviceIdentity ReadFromBlob(ByteBuffer bb);
        }

        /// <summary>
        /// Layout after the version byte: address, IRK (16 bytes), LTK (16), EDIV (2), Rand (8),
        /// then an optional CSRK (16). There is no random filler and no flags, and the local
        /// address is derived from the peer address.
        /// </summary>
        private class Version1Adapter : IVersionAdapter
        {
            private const byte Version = 1;

            public DeviceIdentity ReadFromBlob(ByteBuffer bb)
            {
                var address = bb.ReadAddress();
                var irk     = bb.ReadBytes(16);
                var ltk     = bb.ReadBytes(16);
                var ediv    = bb.ReadUshort();
                var rand    = bb.ReadBytes(8);

                byte[] csrk = null;
                // More than two remaining bytes means something besides the two-byte footer
                // follows, and it is read as the CSRK. With exactly 2 bytes left, the CSRK stays
                // null.
                if (bb.RemainingLength > 2)
                {
                    csrk = bb.ReadBytes(16);
                }

                var local = Address.FromAddress(address);
                // Fields absent from old layouts get fixed values: not authenticated, no secure
                // connections, no service changed subscription, bonding used, resolvable privacy,
                // no client features and no database hash.
                return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, local, false, false, false,
                                          true, Version, LePrivacyMode.Resolvable, ClientSupportedFeaturesOptions.None, null);
            }

            public byte[] WriteToBlob(DeviceIdentity deviceIdentity)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads a flags byte and an optional IRK and CSRK. Rand and EDIV are demanded by
        /// validation and read unconditionally. No local address is stored; it is derived from the
        /// peer address, as in version 1.
        /// </summary>
        private class Version2Adapter : IVersionAdapter
        {
            private const byte Version = 2;

            public DeviceIdentity ReadFromBlob(ByteBuffer bb)
            {
                // Skips the 8 random bytes written after the version byte; reading does not use
                // them.
                bb.Skip(8);
                var flags = (DiContentFlags)bb.ReadByte();
                ValidateContentFlagsVersion(flags, true);
                
                var address = bb.ReadAddress();

                byte[] irk = null;
                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    irk = bb.ReadBytes(16);
                }

                var ltk  = bb.ReadBytes(16);
                var ediv = bb.ReadUshort();
                var rand = bb.ReadBytes(8);

                byte[] csrk = null;
                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    csrk = bb.ReadBytes(16);
                }

                var local = Address.FromAddress(address);
                return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, local, false, false, false,
                                          true, Version, LePrivacyMode.Resolvable, ClientSupportedFeaturesOptions.None, null);
            }

            public byte[] WriteToBlob(DeviceIdentity deviceIdentity)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Adds a stored local address after the keys, and reads Rand and EDIV only when their flag
        /// is set, although validation still demands that flag.
        /// </summary>
        private class Version3Adapter : IVersionAdapter
        {
            private const byte Version = 3;

            public DeviceIdentity ReadFromBlob(ByteBuffer bb)
            {
                bb.Skip(8);
                var flags = (DiContentFlags)bb.ReadByte();
                ValidateContentFlagsVersion(flags, true);
                var address = bb.ReadAddress();

                byte[] irk = null;
                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    irk = bb.ReadBytes(16);
                }

                var ltk = bb.ReadBytes(16);

                ushort ediv = 0;
                byte[] rand = null;

                if (flags.HasFlag(DiContentFlags.HasRandAndEdiv))
                {
                    ediv = bb.ReadUshort();
                    rand = bb.ReadBytes(8);
                }

                byte[] csrk = null;
                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    csrk = bb.ReadBytes(16);
                }

                var local = bb.ReadAddress();
                return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, local, false, false, false,
                                          true, Version, LePrivacyMode.Resolvable, ClientSupportedFeaturesOptions.None, null);
            }

            public byte[] WriteToBlob(DeviceIdentity deviceIdentity)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Same body layout as version 3, but validation no longer requires Rand and EDIV, so an
        /// identity without them can be written and read back.
        /// </summary>
        private class Version4Adapter : IVersionAdapter
        {
            private const byte Version = 4;

            public DeviceIdentity ReadFromBlob(ByteBuffer bb)
            {
                bb.Skip(8);
                var flags = (DiContentFlags)bb.ReadByte();
                ValidateContentFlagsVersion(flags, false);
                var address = bb.ReadAddress();

                byte[] irk = null;
                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    irk = bb.ReadBytes(16);
                }

                var ltk = bb.ReadBytes(16);

                // Without the Rand and EDIV flag, EDIV stays 0 and Rand stays null.
                ushort ediv = 0;
                byte[] rand = null;
                if (flags.HasFlag(DiContentFlags.HasRandAndEdiv))
                {
                    ediv = bb.ReadUshort();
                    rand = bb.ReadBytes(8);
                }

                byte[] csrk = null;
                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    csrk = bb.ReadBytes(16);
                }

                var local = bb.ReadAddress();
                return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, local, false, false, false,
                                          true, Version, LePrivacyMode.Resolvable, ClientSupportedFeaturesOptions.None, null);
            }

            public byte[] WriteToBlob(DeviceIdentity deviceIdentity)
            {
                if (deviceIdentity == null)
                {
                    throw new ArgumentNullException(nameof(deviceIdentity));
                }

                var bb = new ByteBuffer(512);

                bb.AddShort(HEADER);
                bb.AddByte(Version);

                // Eight fresh random bytes before the flags make two blobs of the same identity
                // differ; readers skip them.
                var n = CryptoToolbox.GetRandomNumber(8);
                bb.AddBytes(n);

                // Keeps only the five flags this layout stores, so authentication, secure
                // connections, service changed and database hash state are not saved, and the
                // reader returns them as false.
                var flags = deviceIdentity.ContentFlags & (DiContentFlags.HasAddress | DiContentFlags.HasIrk |
                                                           DiContentFlags.HasLtk | DiContentFlags.HasRandAndEdiv |
                                                           DiContentFlags.HasCsrk);

                bb.AddByte((byte)flags);

                // Each field is written only when its flag is set, in the order the reader
                // expects. The reader always reads the address and LTK, so a blob written without
                // either is refused by validation when read.
                if (flags.HasFlag(DiContentFlags.HasAddress))
                {
                    bb.AddAddress(deviceIdentity.Address);
                }

                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    bb.AddBytes(deviceIdentity.Irk);
                }

                if (flags.HasFlag(DiContentFlags.HasLtk))
                {
                    bb.AddBytes(deviceIdentity.Ltk);
                }

                if (flags.HasFlag(DiContentFlags.HasRandAndEdiv))
                {
                    bb.AddShort(deviceIdentity.Ediv);
                    bb.AddBytes(deviceIdentity.Rand);
                }

                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    bb.AddBytes(deviceIdentity.Csrk);
                }

                // Written unconditionally, matching the reader, which always reads a local address
                // here.
                bb.AddAddress(deviceIdentity.LocalAddress);
                bb.AddShort(FOOTER);

                // Format leaves the first two bytes plain and encrypts the rest.
                return Format(bb.ToArray(), true);
            }
        }

        /// <summary>
        /// Widens the flags to a ushort and stores authentication, secure connections and the
        /// service changed subscription as flag bits. After the local address it adds a privacy
        /// mode byte, a client supported features byte and, when flagged, a 16-byte database hash.
        /// </summary>
        private class Version5Adapter : IVersionAdapter
        {
            private const byte Version = 5;

            public DeviceIdentity ReadFromBlob(ByteBuffer bb)
            {
                bb.Skip(8);
                // Two bytes here instead of one, so the 0xFE00 check in validation can now apply.
                var flags = (DiContentFlags)bb.ReadUshort();                       
                ValidateContentFlagsVersion(flags, false);
                var address = bb.ReadAddress();

                byte[] irk = null;
                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    irk = bb.ReadBytes(16);
                }

                var ltk = bb.ReadBytes(16);

                ushort ediv = 0;
                byte[] rand = null;
                if (flags.HasFlag(DiContentFlags.HasRandAndEdiv))
                {
                    ediv = bb.ReadUshort();
                    rand = bb.ReadBytes(8);
                }

                byte[] csrk = null;
                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    csrk = bb.ReadBytes(16);
                }

                var local = bb.ReadAddress();
                var authenticated = flags.HasFlag(DiContentFlags.Authenticated);
                var secureConnections = flags.HasFlag(DiContentFlags.SecureConnections);
                var serviceChangedSubscription = flags.HasFlag(DiContentFlags.ServiceChangedSubscription);                
                var privacyMode = (LePrivacyMode)bb.ReadByte();
                var csf = (ClientSupportedFeaturesOptions)bb.ReadByte();
                DatabaseHash dbHash = null;
                if (flags.HasFlag(DiContentFlags.HasDatabaseHash))
                {
                    var dbHashBytes = bb.ReadBytes(16);
                    if (dbHashBytes == null)
                    {
                        throw new InvalidDeviceIdentityException("HasDatabaseHash flag is set, but the hash is not present in the blob.");
                    }
                    dbHash = new DatabaseHash(dbHashBytes);
               }

                return new DeviceIdentity(address, ediv, irk, ltk, rand, csrk, local, 
                                          authenticated, secureConnections, serviceChangedSubscription,
                                          true, Version, privacyMode, csf, dbHash);
            }           
            public byte[] WriteToBlob(DeviceIdentity deviceIdentity)
            {
                if (deviceIdentity == null)
                {
                    throw new ArgumentNullException(nameof(deviceIdentity));
                }

                var bb = new ByteBuffer(512);

                bb.AddShort(HEADER);
                bb.AddByte(Version);

                var n = CryptoToolbox.GetRandomNumber(8);
                bb.AddBytes(n);

                // Unlike version 4, the flags are not masked. Boolean state such as Authenticated
                // is carried only by these bits.
                var flags = deviceIdentity.ContentFlags;

                bb.AddShort((ushort)flags);

                if (flags.HasFlag(DiContentFlags.HasAddress))
                {
                    bb.AddAddress(deviceIdentity.Address);
                }

                if (flags.HasFlag(DiContentFlags.HasIrk))
                {
                    bb.AddBytes(deviceIdentity.Irk);
                }

                if (flags.HasFlag(DiContentFlags.HasLtk))
                {
                    bb.AddBytes(deviceIdentity.Ltk);
                }

                if (flags.HasFlag(DiContentFlags.HasRandAndEdiv))
                {
                    bb.AddShort(deviceIdentity.Ediv);
                    bb.AddBytes(deviceIdentity.Rand);
                }

                if (flags.HasFlag(DiContentFlags.HasCsrk))
                {
                    bb.AddBytes(deviceIdentity.Csrk);
                }

                bb.AddAddress(deviceIdentity.LocalAddress);
                bb.AddByte((byte)deviceIdentity.PrivacyMode);
                bb.AddByte((byte)deviceIdentity.ClientSupportedFeatures);

                // Written last and only when flagged, matching the reader's order.
                if (flags.HasFlag(DiContentFlags.HasDatabaseHash))
                {
                    bb.AddBytes(deviceIdentity.DatabaseHash.Value);
                }

                bb.AddShort(FOOTER);

                return Format(bb.ToArray(), true);
            }
        }        
        
        /// <summary>
        /// Encrypts when writing, or decrypts when reading, everything after the first
        /// HeaderPlusVersionLength bytes, passing two values from Repository to AesTools, and
        /// returns the untouched header followed by the transformed content. Any failure surfaces
        /// as InvalidOperationException, which CreateFromBlob wraps again. DebuggerHidden keeps the
        /// debugger from stepping into this method.
        /// </summary>
        [DebuggerHidden]
        private static byte[] Format(byte[] bytes, bool encrypt)
        {
            try
            {
                var header = bytes.Take(HeaderPlusVersionLength);
                var content = bytes.Skip(HeaderPlusVersionLength).ToArray();

                // Both values are fetched from Repository on every call; nothing is cached here.
                var first  = Repository.GetFirst().ToArray();
                var second = Repository.GetSecond().ToArray();

                var newContent = encrypt       ? AesTools.EncryptBigBuffer(content, first, second)
                                               : AesTools.DecryptBigBuffer(content, first, second);

                return header.Concat(newContent).ToArray();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Format error", ex);
            }
        }
    }
}
