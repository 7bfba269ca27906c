// STAND-IN for the dongle's BLE controller (the NRF) as Syvonor.Communication.Base and Syvonor.HCI
// talk to it over HCI: commands [01][opcode LE16][length][parameters] are answered with Command
// Complete (0x0E) or Command Status (0x0F) events carrying one command credit; LE events come as LE
// Meta (0x3E) events, filtered by the event masks the host set. It answers the start-up commands of
// HciLayer.InitializeAsync, the supported-commands bit map, white and resolving lists, the vendor
// commands, and scanning: each "*.peer" file beside the dongle's file is a peripheral in range and
// is reported in Extended Advertising Reports (legacy ADV_IND, plus SCAN_RSP on an active scan)
// until the scan duration ends with a Scan Timeout event. Peer file keys used here: name, address,
// addresstype, and the stand-in's own rssi, txpower, interval (advertising interval in ms). Dongle
// file key: address (BD_ADDR).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        private const byte Success = 0x00;
        private const byte UnknownCommand = 0x01;
        private const byte UnknownConnection = 0x02;
        private const byte MemoryCapacityExceeded = 0x07;
        private const byte CommandDisallowed = 0x0C;
        private const byte InvalidParameters = 0x12;

        private const ulong DefaultEventMask = 0x00001FFFFFFFFFFF;
        private const ulong DefaultLeEventMask = 0x1F;

        /// <summary>
        /// Controller properties: LE ACL buffers, white/resolving list entries, HCI/LMP version 5.0,
        /// Nordic's company id; LMP features: LE supported, BR/EDR not; LE features: encryption,
        /// connection parameters request, extended reject, peripheral features exchange, ping, data
        /// length extension, privacy, extended scanner filter policies, 2M PHY, extended advertising,
        /// channel selection #2.
        /// </summary>
        private const ushort AclDataPacketLength = 251;
        private const byte AclDataPackets = 8;
        private const int ListSize = 8;
        private const byte HciVersion = 0x09;
        private const ushort CompanyId = 0x0059;
        private static readonly byte[] LmpFeatures = { 0x00, 0x00, 0x00, 0x00, 0x60, 0x00, 0x00, 0x00 };
        private static readonly byte[] LeFeatures = { 0xFF, 0x51, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] LeSupportedStates = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x03, 0x00, 0x00 };

        private static readonly TimeSpan ScanTick = TimeSpan.FromMilliseconds(20);
        private static readonly TimeSpan PeerRereadTime = TimeSpan.FromMilliseconds(500);
        private static readonly System.Random RandomBytes = new System.Random();

        /// <summary>
        /// One HCI command: its bit in the supported-commands map (octet -1: vendor commands, which
        /// the host takes as supported) and what answers it. Run returns the Command Complete return
        /// parameters, or null when it has queued its events itself.
        /// </summary>
        private sealed class HciCommandEntry
        {
            public int Octet;
            public int Bit;
            public Func<byte[], byte[]> Run;
        }

        private sealed class ResolvingEntry
        {
            public byte[] Identity; // [type][address 6]
            public byte[] PeerIrk;
            public byte[] LocalIrk;
        }

        private Dictionary<ushort, HciCommandEntry> _hciCommands;

        private ulong _eventMask = DefaultEventMask;
        private ulong _leEventMask = DefaultLeEventMask;
        private byte[] _randomAddress;
        private readonly List<byte[]> _whiteList = new List<byte[]>();
        private readonly List<ResolvingEntry> _resolvingList = new List<ResolvingEntry>();
        private bool _addressResolution;
        private ushort _defaultTxOctets = 27;
        private ushort _defaultTxTime = 328;
        private byte[] _defaultPhy = { 0x00, 0x07, 0x07 };
        private byte _txPowerLevel;

        private byte _scanType;
        private byte _scanFilterPolicy;
        private bool _scanning;
        private bool _filterDuplicates;
        private Stopwatch _scanClock;
        private TimeSpan? _scanDuration;
        private readonly Dictionary<string, TimeSpan> _nextReport = new Dictionary<string, TimeSpan>();
        private Timer _scanTimer;

        private readonly Dictionary<string, StandInPeer> _peers = new Dictionary<string, StandInPeer>();
        private Stopwatch _peersRead;

        private Dictionary<ushort, HciCommandEntry> HciCommands => _hciCommands ?? (_hciCommands = CreateHciCommands());

        private Dictionary<ushort, HciCommandEntry> CreateHciCommands()
        {
            var commands = new Dictionary<ushort, HciCommandEntry>();
            void Add(ushort opcode, int octet, int bit, Func<byte[], byte[]> run) =>
                commands.Add(opcode, new HciCommandEntry { Octet = octet, Bit = bit, Run = run });

            // Controller & baseband, informational
            Add(0x0C03, 5, 7, p =>
            {
                ResetController();
                return Status(Success);
            });
            Add(0x0C01, 5, 6, p => SetMask(p, ref _eventMask));
            Add(0x1001, 14, 3, p =>
            {
                var nrf = VersionKey("nrf") ?? new Version(0, 0);
                var revision = (ushort)(nrf.Major << 8 | nrf.Minor);
                return Concat(Success, HciVersion, revision, HciVersion, CompanyId, revision);
            });
            Add(0x1002, -1, 0, p => Concat(Success, SupportedCommandsMap()));
            Add(0x1003, 14, 5, p => Concat(Success, LmpFeatures));
            Add(0x1009, 15, 1, p => Concat(Success, BdAddr()));

            // LE controller
            Add(0x2001, 25, 0, p => SetMask(p, ref _leEventMask));
            Add(0x2002, 25, 1, p => Concat(Success, AclDataPacketLength, AclDataPackets));
            Add(0x2003, 25, 2, p => Concat(Success, LeFeatures));
            Add(0x2005, 25, 4, p =>
            {
                if (p.Length < 6)
                    return Status(InvalidParameters);
                if (_scanning)
                    return Status(CommandDisallowed);
                _randomAddress = p.Take(6).ToArray();
                return Status(Success);
            });
            Add(0x200F, 26, 6, p => Concat(Success, (byte)ListSize));
            Add(0x2010, 26, 7, p =>
            {
                _whiteList.Clear();
                return Status(Success);
            });
            Add(0x2011, 27, 0, p =>
            {
                if (p.Length < 7)
                    return Status(InvalidParameters);
                if (_whiteList.Any(e => e.SequenceEqual(p.Take(7))))
                    return Status(Success);
                if (_whiteList.Count >= ListSize)
                    return Status(MemoryCapacityExceeded);
                _whiteList.Add(p.Take(7).ToArray());
                return Status(Success);
            });
            Add(0x2012, 27, 1, p => Status(p.Length >= 7 && _whiteList.RemoveAll(e => e.SequenceEqual(p.Take(7))) > 0 ? Success : InvalidParameters));
            Add(0x2014, 27, 3, p =>
            {
                if (p.Length < 5)
                    return Status(InvalidParameters);
                _channelMap = p.Take(5).ToArray();
                return Status(Success);
            });
            Add(0x201C, 28, 3, p => Concat(Success, LeSupportedStates));
            Add(0x2023, 33, 7, p => Concat(Success, _defaultTxOctets, _defaultTxTime));
            Add(0x2024, 34, 0, p =>
            {
                if (p.Length < 4 || Le16(p, 0) < 27 || Le16(p, 0) > 251 || Le16(p, 2) < 328 || Le16(p, 2) > 17040)
                    return Status(InvalidParameters);
                _defaultTxOctets = Le16(p, 0);
                _defaultTxTime = Le16(p, 2);
                return Status(Success);
            });
            Add(0x2027, 34, 3, p =>
            {
                if (p.Length < 39)
                    return Status(InvalidParameters);
                if (FindResolving(p) != null)
                    return Status(InvalidParameters);
                if (_resolvingList.Count >= ListSize)
                    return Status(MemoryCapacityExceeded);
                _resolvingList.Add(new ResolvingEntry { Identity = p.Take(7).ToArray(), PeerIrk = p.Skip(7).Take(16).ToArray(), LocalIrk = p.Skip(23).Take(16).ToArray() });
                return Status(Success);
            });
            Add(0x2028, 34, 4, p => Status(p.Length >= 7 && _resolvingList.Remove(FindResolving(p)) ? Success : UnknownConnection));
            Add(0x2029, 34, 5, p =>
            {
                _resolvingList.Clear();
                return Status(Success);
            });
            Add(0x202A, 34, 6, p => Concat(Success, (byte)ListSize));
            Add(0x202B, 34, 7, p => ReadResolvableAddress(p, e => e.PeerIrk));
            Add(0x202C, 35, 0, p => ReadResolvableAddress(p, e => e.LocalIrk));
            Add(0x202D, 35, 1, p =>
            {
                if (p.Length < 1 || p[0] > 1)
                    return Status(InvalidParameters);
                _addressResolution = p[0] == 1;
                return Status(Success);
            });
            Add(0x2031, 35, 5, p =>
            {
                if (p.Length < 3)
                    return Status(InvalidParameters);
                _defaultPhy = p.Take(3).ToArray();
                return Status(Success);
            });
            Add(0x2041, 37, 5, SetExtendedScanParameters);
            Add(0x2042, 37, 6, SetExtendedScanEnable);
            Add(0x204E, 39, 2, p => Status(p.Length >= 8 && FindResolving(p) != null ? Success : UnknownConnection));

            // Vendor commands (0xFC00 | OCF): the PIC command carries an AirLink request (padded to
            // 60 bytes) and returns the PIC's answer padded likewise.
            Add(0xFD00, -1, 0, p =>
            {
                if (p.Length < 1)
                    return Status(InvalidParameters);
                var answer = PicAnswer(p);
                return Concat(Success, answer, new byte[Math.Max(0, 60 - answer.Length)]);
            });
            Add(0xFD02, -1, 0, p =>
            {
                if (p.Length < 1)
                    return Status(InvalidParameters);
                _txPowerLevel = p[0];
                return Concat(Success, _txPowerLevel);
            });
            Add(0xFD03, -1, 0, p => Status(p.Length >= 8 && Le32(p, 0) != 0 && Le32(p, 4) != 0 ? Success : InvalidParameters));
            Add(0xFD04, -1, 0, p => Status(p.Length >= 1 && p[0] <= 1 ? Success : InvalidParameters));
            Add(0xFD05, -1, 0, p => Status(p.Length >= 2 ? Success : InvalidParameters));
            Add(0xFD09, -1, 0, p => Status(p.Length >= 1 && p[0] <= 1 ? Success : InvalidParameters));
            Add(0xFD0A, -1, 0, p => Status(p.Length >= 17 ? Success : InvalidParameters));
            Add(0xFD0B, -1, 0, p => Status(p.Length >= 1 && p[0] <= 2 ? Success : InvalidParameters));
            AddLinkCommands(Add);
            return commands;
        }

        private void HciCommand(byte[] packet)
        {
            if (packet.Length < 4)
                return;

            ushort opcode = Le16(packet, 1);
            var parameters = packet.Skip(4).Take(packet[3]).ToArray();
            var returned = HciCommands.TryGetValue(opcode, out var command)
                ? command.Run(parameters)
                : Status(UnknownCommand);
            if (returned != null)
                CommandComplete(opcode, returned);
        }

        /// <summary>
        /// HCI Reset, soft reset and reboots: the controller forgets what the host set up.
        /// </summary>
        private void ResetController()
        {
            StopScanning();
            ResetLinks();
            _eventMask = DefaultEventMask;
            _leEventMask = DefaultLeEventMask;
            _randomAddress = null;
            _whiteList.Clear();
            _resolvingList.Clear();
            _addressResolution = false;
            _defaultTxOctets = 27;
            _defaultTxTime = 328;
            _defaultPhy = new byte[] { 0x00, 0x07, 0x07 };
        }

        private static byte[] Status(byte status)
        {
            return new[] { status };
        }

        private static byte[] SetMask(byte[] parameters, ref ulong mask)
        {
            if (parameters.Length < 8)
                return Status(InvalidParameters);
            mask = Le32(parameters, 0) | (ulong)Le32(parameters, 4) << 32;
            return Status(Success);
        }

        /// <summary>
        /// The 64-octet Supported_Commands map: a bit for each command answered here.
        /// </summary>
        private byte[] SupportedCommandsMap()
        {
            var map = new byte[64];
            foreach (var command in HciCommands.Values.Where(c => c.Octet >= 0))
                map[command.Octet] |= (byte)(1 << command.Bit);
            return map;
        }

        /// <summary>
        /// The public address from the dongle file; a dongle without one gets one made and kept.
        /// </summary>
        private byte[] BdAddr()
        {
            var address = ParseAddress(_file["address"]);
            if (address == null)
            {
                address = new byte[6];
                lock (RandomBytes)
                    RandomBytes.NextBytes(address);
                _file["address"] = FormatAddress(address);
                SaveState();
            }

            return address;
        }

        private ResolvingEntry FindResolving(byte[] identity)
        {
            return _resolvingList.FirstOrDefault(e => e.Identity.SequenceEqual(identity.Take(7)));
        }

        /// <summary>
        /// A resolvable private address made from the entry's IRK (the identity address when the IRK
        /// is all zeros).
        /// </summary>
        private byte[] ReadResolvableAddress(byte[] identity, Func<ResolvingEntry, byte[]> irk)
        {
            var entry = identity.Length >= 7 ? FindResolving(identity) : null;
            if (entry == null)
                return Status(UnknownConnection);
            return Concat(Success, irk(entry).All(b => b == 0)
                ? entry.Identity.Skip(1).ToArray()
                : ResolvablePrivateAddress(irk(entry)));
        }

        /// <summary>
        /// prand (top bits 01) and hash = ah(IRK, prand), least significant byte first as on HCI.
        /// </summary>
        internal static byte[] ResolvablePrivateAddress(byte[] irk)
        {
            var prand = new byte[3];
            lock (RandomBytes)
                RandomBytes.NextBytes(prand);
            prand[2] = (byte)(prand[2] & 0x3F | 0x40);
            var block = new byte[16];
            block[13] = prand[2];
            block[14] = prand[1];
            block[15] = prand[0];
            var hash = Aes128(irk.Reverse().ToArray(), block);
            return new[] { hash[15], hash[14], hash[13], prand[0], prand[1], prand[2] };
        }

        private void HciEvent(byte code, byte[] parameters)
        {
            // Command Complete/Status, Number Of Completed Packets and vendor events can't be masked.
            bool maskable = code != 0x0E && code != 0x0F && code != 0x13 && code != 0xFF;
            if (maskable && (_eventMask & 1UL << (code - 1)) == 0)
                return;
            Enqueue(Concat((byte)0x04, code, (byte)parameters.Length, parameters));
        }

        private void CommandComplete(ushort opcode, byte[] returned)
        {
            HciEvent(0x0E, Concat((byte)1, opcode, returned));
        }

        private void CommandStatus(ushort opcode, byte status)
        {
            HciEvent(0x0F, Concat(status, (byte)1, opcode));
        }

        private void LeMetaEvent(byte subevent, byte[] parameters)
        {
            if ((_leEventMask & 1UL << (subevent - 1)) != 0)
                HciEvent(0x3E, Concat(subevent, parameters));
        }

        /// <summary>
        /// [own address type][filter policy][PHYs][per PHY (1M, Coded): type, interval, window]
        /// </summary>
        private byte[] SetExtendedScanParameters(byte[] p)
        {
            if (_scanning)
                return Status(CommandDisallowed);
            int phys = p.Length >= 3 ? (p[2] & 1) + (p[2] >> 2 & 1) : 0;
            if (phys == 0 || (p[2] & ~0x05) != 0 || p.Length < 3 + 5 * phys || p[3] > 1 || p[1] > 3)
                return Status(InvalidParameters);

            _scanFilterPolicy = p[1];
            _scanType = p[3];
            return Status(Success);
        }

        /// <summary>
        /// [enable][filter duplicates][duration LE16, 10 ms][period LE16, 1.28 s]; a duration without
        /// a period ends with a Scan Timeout event.
        /// </summary>
        private byte[] SetExtendedScanEnable(byte[] p)
        {
            if (p.Length < 6 || p[0] > 1 || p[1] > 2)
                return Status(InvalidParameters);
            if (p[0] == 0)
            {
                StopScanning();
                return Status(Success);
            }

            _scanning = true;
            _filterDuplicates = p[1] != 0;
            _scanDuration = Le16(p, 2) != 0 && Le16(p, 4) == 0
                ? TimeSpan.FromMilliseconds(Le16(p, 2) * 10)
                : (TimeSpan?)null;
            _scanClock = Stopwatch.StartNew();
            _nextReport.Clear();
            if (_scanTimer == null)
                _scanTimer = new Timer(OnScanTick, null, ScanTick, ScanTick);
            return Status(Success);
        }

        private void StopScanning()
        {
            _scanning = false;
            StopScanTimer();
        }

        private void StopScanTimer()
        {
            _scanTimer?.Dispose();
            _scanTimer = null;
        }

        /// <summary>
        /// Reports each peer in range when its advertising interval has passed (once per scan with
        /// duplicate filtering; a connected peer no longer advertises); ends a timed scan. Nothing
        /// is queued while the dongle is closed.
        /// </summary>
        private void OnScanTick(object state)
        {
            try
            {
                lock (_lock)
                {
                    if (!_scanning)
                        return;

                    var now = _scanClock.Elapsed;
                    bool timedOut = _scanDuration.HasValue && now >= _scanDuration.Value;
                    foreach (var peer in _initialized && !timedOut ? PeersInRange().Where(p => _links.Values.All(l => l.Peer != p)) : new StandInPeer[0])
                    {
                        if (!AcceptedByFilterPolicy(peer) ||
                            _nextReport.TryGetValue(peer.Path, out var next) && (now < next || _filterDuplicates))
                            continue;
                        _nextReport[peer.Path] = now + peer.Interval;
                        Advertise(peer);
                    }

                    if (timedOut)
                    {
                        StopScanning();
                        if (_initialized)
                            LeMetaEvent(0x11, new byte[0]);
                    }
                }
            }
            catch (Exception)
            {
                // A peer file being written or an odd key: try again at the next tick.
            }
        }

        private bool AcceptedByFilterPolicy(StandInPeer peer)
        {
            return (_scanFilterPolicy & 1) == 0 ||
                   _whiteList.Any(e => e[0] == peer.AddressType && e.Skip(1).SequenceEqual(peer.Address));
        }

        /// <summary>
        /// ADV_IND with flags and the name; on an active scan the scan response with the Tx power.
        /// </summary>
        private void Advertise(StandInPeer peer)
        {
            var name = Encoding.UTF8.GetBytes(peer.Name ?? "");
            const int room = 31 - 3 - 2;
            var data = Concat(new byte[] { 0x02, 0x01, 0x06 },
                (byte)(Math.Min(name.Length, room) + 1), (byte)(name.Length > room ? 0x08 : 0x09), name.Take(room).ToArray());
            AdvertisingReport(peer, 0x0013, data);
            if (_scanType == 1)
                AdvertisingReport(peer, 0x001B, new byte[] { 0x02, 0x0A, (byte)peer.TxPower });
        }

        /// <summary>
        /// LE Extended Advertising Report with one report: event type, address, primary PHY 1M, no
        /// secondary PHY, no SID, no Tx power, RSSI, no periodic interval, no direct address, data.
        /// </summary>
        private void AdvertisingReport(StandInPeer peer, ushort eventType, byte[] data)
        {
            LeMetaEvent(0x0D, Concat((byte)1, eventType, peer.AddressType, peer.Address, (byte)0x01, (byte)0x00,
                (byte)0xFF, (byte)0x7F, (byte)peer.Rssi, (ushort)0, (byte)0x00, new byte[6], (byte)data.Length, data));
        }

        /// <summary>
        /// The "*.peer" files beside the dongle's file, read again now and then so peers can come
        /// and go; a peer keeps its object (and state) while its file stays.
        /// </summary>
        private IEnumerable<StandInPeer> PeersInRange()
        {
            if (_peersRead == null || _peersRead.Elapsed >= PeerRereadTime)
            {
                var files = Directory.GetFiles(Path.GetDirectoryName(_fullPath), "*.peer");
                foreach (var gone in _peers.Keys.Except(files).ToList())
                    _peers.Remove(gone);
                foreach (var file in files)
                {
                    if (!_peers.TryGetValue(file, out var peer) || !peer.Reload())
                    {
                        peer = StandInPeer.Load(file);
                        if (peer == null)
                            _peers.Remove(file);
                        else
                            _peers[file] = peer;
                    }
                }

                _peersRead = Stopwatch.StartNew();
            }

            return _peers.Values.ToList();
        }
    }

    /// <summary>
    /// A BLE peripheral in range: a "*.peer" file (name, address, addresstype public|random, psm,
    /// and the stand-in's rssi, txpower, interval).
    /// </summary>
    internal sealed partial class StandInPeer
    {
        private StandInPeer(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public KeyFile File { get; private set; }
        public string Name { get; private set; }
        public byte[] Address { get; private set; }
        public byte AddressType { get; private set; }
        public sbyte Rssi { get; private set; }
        public sbyte TxPower { get; private set; }
        public TimeSpan Interval { get; private set; }

        /// <summary>
        /// Null when the file has no valid address.
        /// </summary>
        public static StandInPeer Load(string path)
        {
            var peer = new StandInPeer(path);
            return peer.Reload() ? peer : null;
        }

        public bool Reload()
        {
            var file = KeyFile.Load(Path);
            var address = StandInDongle.ParseAddress(file["address"]);
            if (address == null)
                return false;

            File = file;
            Address = address;
            AddressType = string.Equals(file["addresstype"], "random", StringComparison.OrdinalIgnoreCase) ? (byte)1 : (byte)0;
            Name = file["name"];
            Rssi = sbyte.TryParse(file["rssi"], out var rssi) ? rssi : (sbyte)-60;
            TxPower = sbyte.TryParse(file["txpower"], out var txPower) ? txPower : (sbyte)0;
            Interval = TimeSpan.FromMilliseconds(int.TryParse(file["interval"], out var interval) && interval > 0 ? interval : 100);
            return true;
        }
    }
}
