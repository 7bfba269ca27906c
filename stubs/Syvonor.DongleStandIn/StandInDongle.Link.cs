// STAND-IN for the dongle's BLE controller (the NRF) once it connects, as Syvonor.HCI's
// ConnectManager, HciLayer and HciController and Syvonor.Communication.Base's response classes talk
// to it: LE Extended Create Connection (Command Status, then LE Enhanced Connection Complete once
// the addressed or white-listed "*.peer" is in range, after its advertising interval), Create
// Connection Cancel (Complete, then Enhanced Connection Complete with status 0x02), Read Remote
// Version Information (event 0x0C), Disconnect (Disconnection Complete with 0x16), Connection
// Update (LE Meta 0x03), Set PHY (LE Meta 0x0C) and Read PHY, LE Set Data Length, the vendor 0xFD08
// and, after connecting, the host's default data length (LE Meta 0x07 when the lengths change),
// Read RSSI, Read Transmit Power Level, LE Read Remote Features, LE Read Channel Map, and LE Start
// Encryption: Encryption Change (Key Refresh Complete on an encrypted link) when the LTK is the one
// the peer holds (StandInDongle.Smp.cs), status 0x06 when the peer has none, the link dropped with
// MIC Failure 0x3D when it holds another. ACL data goes both ways: each packet from the host is
// answered with Number Of Completed Packets and its PDUs are reassembled for the peer
// (StandInDongle.Peer.cs); the peer's PDUs come back in ACL packets no longer than the link's
// receive data length (27..251). Events and the peer's PDUs come one or more connection intervals
// (at most 50 ms each) after what caused them, in order per link, from a timer; a peer whose file
// is removed drops its link with Connection Timeout 0x08 after the supervision timeout (at most 1
// s). Peer file keys used here: version, company, subversion (Read Remote Version), datalength
// (27..251, default 251), phy2m (1|0, default 1).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        private const byte PinOrKeyMissing = 0x06;
        private const byte ConnectionTimeout = 0x08;
        private const byte ConnectionAlreadyExists = 0x0B;
        private const byte LocalHostTerminated = 0x16;
        private const byte MicFailure = 0x3D;
        private const sbyte MaxTxPowerLevel = 4;

        private static readonly TimeSpan LinkTick = TimeSpan.FromMilliseconds(5);
        private static readonly TimeSpan MaxEventTime = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan MaxSupervisionTime = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The pending LE Extended Create Connection: its parameters (first PHY block) and, once in
        /// range, the peer and when the connection is made.
        /// </summary>
        private sealed class Connecting
        {
            public byte FilterPolicy;
            public byte OwnAddressType;
            public byte PeerAddressType;
            public byte[] PeerAddress;
            public ushort Interval;
            public ushort Latency;
            public ushort Timeout;
            public StandInPeer Peer;
            public TimeSpan Due;
        }

        /// <summary>
        /// One connection as the controller sees it; Host is the peripheral's side of it.
        /// </summary>
        private sealed class Link
        {
            public ushort Handle;
            public StandInPeer Peer;
            public PeerConnection Host;
            public ushort Interval;
            public ushort Latency;
            public ushort Timeout;
            public byte TxPhy = 1;
            public byte RxPhy = 1;
            public ushort TxOctets = 27;
            public ushort RxOctets = 27;
            public bool Encrypted;
            public bool Encrypting;
            public bool Closing;
            public List<byte> Incoming;
            public TimeSpan LastDue;
            public TimeSpan? LostSince;

            public TimeSpan EventTime => TimeSpan.FromTicks(Math.Min(MaxEventTime.Ticks, Interval * TimeSpan.TicksPerMillisecond * 5 / 4));
        }

        private sealed class Deferred
        {
            public TimeSpan Due;
            public long Order;
            public Action Run;
        }

        private readonly Dictionary<ushort, Link> _links = new Dictionary<ushort, Link>();
        private readonly List<Deferred> _deferred = new List<Deferred>();
        private readonly Stopwatch _linkClock = Stopwatch.StartNew();
        private long _deferredOrder;
        private TimeSpan _supervised;
        private Connecting _connecting;
        private Timer _linkTimer;
        private byte[] _channelMap = { 0xFF, 0xFF, 0xFF, 0xFF, 0x1F };

        private void AddLinkCommands(Action<ushort, int, int, Func<byte[], byte[]>> add)
        {
            add(0x0406, 0, 5, p => StatusCommand(0x0406, p, 3, link =>
            {
                if (link.Closing)
                    return CommandDisallowed;
                link.Closing = true;
                LinkLater(link, 1, () => DropLink(link, LocalHostTerminated));
                return Success;
            }));
            add(0x041D, 2, 7, p => StatusCommand(0x041D, p, 2, link =>
            {
                LinkLater(link, 2, () => HciEvent(0x0C, Concat(Success, link.Handle, (byte)link.Peer.Number("version", 0x0A),
                    link.Peer.Number("company", 0x0059), link.Peer.Number("subversion", 0))));
                return Success;
            }));
            add(0x0C2D, 10, 2, p => CompleteCommand(p, 3, 1, link =>
                Concat(Success, link.Handle, p[2] == 0 ? _txPowerLevel : p[2] == 1 ? (byte)MaxTxPowerLevel : (byte)0)));
            add(0x1405, 15, 5, p => CompleteCommand(p, 2, 1, link => Concat(Success, link.Handle, (byte)link.Peer.Rssi)));
            add(0x200E, 26, 5, p =>
            {
                if (_connecting == null)
                    return Status(CommandDisallowed);
                _connecting = null;
                Later(TimeSpan.Zero, () => LeMetaEvent(0x0A, Concat(UnknownConnection, new byte[29])));
                return Status(Success);
            });
            add(0x2013, 27, 2, p => StatusCommand(0x2013, p, 14, link => ConnectionUpdate(link, p)));
            add(0x2015, 27, 4, p => CompleteCommand(p, 2, 5, link => Concat(Success, link.Handle, _channelMap)));
            add(0x2016, 27, 5, p => StatusCommand(0x2016, p, 2, link =>
            {
                LinkLater(link, 2, () => LeMetaEvent(0x04, Concat(Success, link.Handle,
                    new byte[] { 0x3D, (byte)(link.Peer.Number("phy2m", 1) != 0 ? 0x01 : 0x00), 0, 0, 0, 0, 0, 0 })));
                return Success;
            }));
            add(0x2019, 28, 0, p => StatusCommand(0x2019, p, 28, link => StartEncryption(link, p)));
            add(0x2022, 33, 6, p => CompleteCommand(p, 6, 0, link =>
            {
                if (!ValidDataLength(Le16(p, 2), Le16(p, 4)))
                    return Concat(InvalidParameters, link.Handle);
                ChangeDataLength(link, Le16(p, 2), MaxDataOctets(link));
                return Concat(Success, link.Handle);
            }));
            add(0x2030, 35, 4, p => CompleteCommand(p, 2, 2, link => Concat(Success, link.Handle, link.TxPhy, link.RxPhy)));
            add(0x2032, 35, 6, p => StatusCommand(0x2032, p, 7, link =>
            {
                byte tx = PickPhy(link, (p[2] & 1) != 0 ? (byte)0x03 : p[3]);
                byte rx = PickPhy(link, (p[2] & 2) != 0 ? (byte)0x03 : p[4]);
                LinkLater(link, 2, () =>
                {
                    link.TxPhy = tx;
                    link.RxPhy = rx;
                    LeMetaEvent(0x0C, Concat(Success, link.Handle, tx, rx));
                });
                return Success;
            }));
            add(0x2043, 37, 7, ExtendedCreateConnection);

            // Vendor LE Set Data Length: [handle][tx octets][tx time][rx octets][rx time].
            add(0xFD08, -1, 0, p => CompleteCommand(p, 10, 0, link =>
            {
                if (!ValidDataLength(Le16(p, 2), Le16(p, 4)) || !ValidDataLength(Le16(p, 6), Le16(p, 8)))
                    return Concat(InvalidParameters, link.Handle);
                ChangeDataLength(link, Le16(p, 2), Le16(p, 6));
                return Concat(Success, link.Handle);
            }));
        }

        /// <summary>
        /// A command answered with Command Status: run gives the status (and queues what follows)
        /// for a known connection handle.
        /// </summary>
        private byte[] StatusCommand(ushort opcode, byte[] p, int length, Func<Link, byte> run)
        {
            byte status = p.Length < length ? InvalidParameters
                : !_links.TryGetValue((ushort)(Le16(p, 0) & 0x0FFF), out var link) ? UnknownConnection
                : run(link);
            CommandStatus(opcode, status);
            return null;
        }

        /// <summary>
        /// A command answered with Command Complete [status][handle][fields]: an unknown handle
        /// gets zeroed fields.
        /// </summary>
        private byte[] CompleteCommand(byte[] p, int length, int fields, Func<Link, byte[]> run)
        {
            if (p.Length < length)
                return Status(InvalidParameters);
            ushort handle = (ushort)(Le16(p, 0) & 0x0FFF);
            return _links.TryGetValue(handle, out var link) ? run(link) : Concat(UnknownConnection, handle, new byte[fields]);
        }

        /// <summary>
        /// [filter policy][own address type][peer address type][peer address][PHYs][per PHY: scan
        /// interval, window, interval min, max, latency, supervision timeout, CE min, max]
        /// </summary>
        private byte[] ExtendedCreateConnection(byte[] p)
        {
            int phys = p.Length >= 10 ? (p[9] & 1) + (p[9] >> 1 & 1) + (p[9] >> 2 & 1) : 0;
            byte status = phys == 0 || p.Length < 10 + 16 * phys || p[0] > 1 || p[1] > 3 || p[2] > 3 || Le16(p, 14) > Le16(p, 16) ? InvalidParameters
                : _connecting != null ? CommandDisallowed
                : (p[1] & 1) == 1 && _randomAddress == null ? InvalidParameters
                : p[0] == 0 && _links.Values.Any(l => l.Peer.AddressType == (p[2] & 1) && l.Peer.Address.SequenceEqual(p.Skip(3).Take(6))) ? ConnectionAlreadyExists
                : Success;
            if (status == Success)
            {
                _connecting = new Connecting
                {
                    FilterPolicy = p[0],
                    OwnAddressType = p[1],
                    PeerAddressType = p[2],
                    PeerAddress = p.Skip(3).Take(6).ToArray(),
                    Interval = Le16(p, 14),
                    Latency = Le16(p, 18),
                    Timeout = Le16(p, 20)
                };
                StartLinkTimer();
            }

            CommandStatus(0x2043, status);
            return null;
        }

        /// <summary>
        /// Waits for the peer to be in range (the file may come later), then for its advertising
        /// interval.
        /// </summary>
        private void AdvanceConnecting(TimeSpan now)
        {
            var c = _connecting;
            if (c.Peer == null)
            {
                c.Peer = PeersInRange().FirstOrDefault(peer => !_links.Values.Any(l => l.Peer == peer) && (c.FilterPolicy == 1
                    ? _whiteList.Any(e => e[0] == peer.AddressType && e.Skip(1).SequenceEqual(peer.Address))
                    : peer.AddressType == (c.PeerAddressType & 1) && peer.Address.SequenceEqual(c.PeerAddress)));
                if (c.Peer != null)
                    c.Due = now + c.Peer.Interval;
            }
            else if (now >= c.Due)
            {
                _connecting = null;
                Connect(c);
            }
        }

        /// <summary>
        /// The initiator's address: public or random as asked, or with own address type 2/3 a
        /// resolvable private address from the local IRK of the peer's resolving-list entry (then
        /// reported as the local RPA).
        /// </summary>
        private void Connect(Connecting c)
        {
            var localRpa = new byte[6];
            byte initiatorType = (byte)(c.OwnAddressType & 1);
            byte[] initiator = initiatorType == 0 ? BdAddr() : _randomAddress;
            var entry = c.OwnAddressType >= 2 && _addressResolution
                ? _resolvingList.FirstOrDefault(e => e.Identity[0] == c.Peer.AddressType && e.Identity.Skip(1).SequenceEqual(c.Peer.Address))
                : null;
            if (entry != null && entry.LocalIrk.Any(b => b != 0))
            {
                localRpa = ResolvablePrivateAddress(entry.LocalIrk);
                initiatorType = 1;
                initiator = localRpa;
            }

            ushort handle = 1;
            while (_links.ContainsKey(handle))
                handle++;
            var link = new Link { Handle = handle, Peer = c.Peer, Interval = c.Interval, Latency = c.Latency, Timeout = c.Timeout, LastDue = _linkClock.Elapsed };
            link.Host = new PeerConnection(c.Peer, initiatorType, initiator, pdu => SendToHost(link, pdu));
            _links.Add(handle, link);

            byte peerAddressType = c.FilterPolicy == 1 ? c.Peer.AddressType : c.PeerAddressType;
            LeMetaEvent(0x0A, Concat(Success, handle, (byte)0x00, peerAddressType, c.Peer.Address, localRpa, new byte[6],
                c.Interval, c.Latency, c.Timeout, (byte)0x00));
            LinkLater(link, 1, link.Host.Connected);
            if (_defaultTxOctets > 27)
                ChangeDataLength(link, _defaultTxOctets, MaxDataOctets(link));
        }

        /// <summary>
        /// Spec limits: interval 6..3200, latency up to 499, timeout 10..3200 and longer than
        /// (1 + latency) * interval * 2.
        /// </summary>
        private byte ConnectionUpdate(Link link, byte[] p)
        {
            ushort min = Le16(p, 2), max = Le16(p, 4), latency = Le16(p, 6), timeout = Le16(p, 8);
            if (min < 6 || min > max || max > 3200 || latency > 499 || timeout < 10 || timeout > 3200 || timeout * 4 <= (1 + latency) * max)
                return InvalidParameters;

            LinkLater(link, 2, () =>
            {
                link.Interval = min;
                link.Latency = latency;
                link.Timeout = timeout;
                LeMetaEvent(0x03, Concat(Success, link.Handle, min, latency, timeout));
            });
            return Success;
        }

        /// <summary>
        /// [handle][rand 8][EDIV][LTK 16], all as sent over HCI.
        /// </summary>
        private byte StartEncryption(Link link, byte[] p)
        {
            if (link.Encrypting)
                return CommandDisallowed;

            link.Encrypting = true;
            var rand = p.Skip(2).Take(8).ToArray();
            ushort ediv = Le16(p, 10);
            var ltk = p.Skip(12).Take(16).ToArray();
            LinkLater(link, 2, () =>
            {
                link.Encrypting = false;
                var key = link.Host.LongTermKey(ediv, rand);
                if (key == null)
                {
                    link.Encrypted = false;
                    HciEvent(0x08, Concat(PinOrKeyMissing, link.Handle, (byte)0x00));
                }
                else if (!key.SequenceEqual(ltk))
                {
                    DropLink(link, MicFailure);
                }
                else
                {
                    if (link.Encrypted)
                        HciEvent(0x30, Concat(Success, link.Handle));
                    else
                        HciEvent(0x08, Concat(Success, link.Handle, (byte)0x01));
                    link.Encrypted = true;
                    link.Host.Encrypted(key);
                }
            });
            return Success;
        }

        private static bool ValidDataLength(ushort octets, ushort time)
        {
            return octets >= 27 && octets <= 251 && time >= 328 && time <= 17040;
        }

        private static ushort MaxDataOctets(Link link)
        {
            return (ushort)Math.Max(27, Math.Min(251, (int)link.Peer.Number("datalength", 251)));
        }

        /// <summary>
        /// The length procedure: each direction gets the smaller of what its sender may send and
        /// its receiver may take; LE Meta 0x07 only when something changes.
        /// </summary>
        private void ChangeDataLength(Link link, ushort tx, ushort rx)
        {
            tx = Math.Min(tx, MaxDataOctets(link));
            rx = Math.Min(rx, MaxDataOctets(link));
            if (tx == link.TxOctets && rx == link.RxOctets)
                return;

            LinkLater(link, 2, () =>
            {
                link.TxOctets = tx;
                link.RxOctets = rx;
                LeMetaEvent(0x07, Concat(link.Handle, tx, (ushort)((tx + 14) * 8), rx, (ushort)((rx + 14) * 8)));
            });
        }

        private static byte PickPhy(Link link, byte phys)
        {
            return (byte)((phys & 2) != 0 && link.Peer.Number("phy2m", 1) != 0 ? 2 : 1);
        }

        /// <summary>
        /// ACL data from the host: [02][handle + flags LE16][length LE16][data]. Each packet frees
        /// its buffer at once; a start fragment (boundary 00/10) begins a PDU, a continuation (01)
        /// adds to it, and a whole PDU goes to the peer.
        /// </summary>
        private void HciAclData(byte[] packet)
        {
            if (packet.Length < 5)
                return;

            ushort handle = (ushort)(Le16(packet, 1) & 0x0FFF);
            int boundary = Le16(packet, 1) >> 12 & 3;
            var data = packet.Skip(5).Take(Le16(packet, 3)).ToArray();
            if (!_links.TryGetValue(handle, out var link))
                return;

            HciEvent(0x13, Concat((byte)1, handle, (ushort)1));
            if (boundary == 1)
            {
                if (link.Incoming == null)
                    return;
                link.Incoming.AddRange(data);
            }
            else
            {
                link.Incoming = new List<byte>(data);
            }

            if (link.Incoming.Count >= 4 && link.Incoming.Count >= 4 + (link.Incoming[0] | link.Incoming[1] << 8))
            {
                var pdu = link.Incoming.ToArray();
                link.Incoming = null;
                link.Host.Receive(pdu);
            }
        }

        /// <summary>
        /// A PDU from the peer ([length][CID][payload]) in ACL packets of at most the link's
        /// receive data length, the first marked as a start (10), the rest as continuations (01).
        /// </summary>
        private void SendToHost(Link link, byte[] pdu)
        {
            LinkLater(link, 1, () =>
            {
                for (int offset = 0; offset < pdu.Length; offset += link.RxOctets)
                {
                    var chunk = pdu.Skip(offset).Take(link.RxOctets).ToArray();
                    Enqueue(Concat((byte)0x02, (ushort)(link.Handle | (offset == 0 ? 0x2000 : 0x1000)), (ushort)chunk.Length, chunk));
                }
            });
        }

        private void DropLink(Link link, byte reason)
        {
            if (_links.Remove(link.Handle))
                HciEvent(0x05, Concat(Success, link.Handle, reason));
        }

        /// <summary>
        /// Runs action after the given number of the link's connection events, and not before what
        /// was queued earlier for the link; nothing runs once the link is gone.
        /// </summary>
        private void LinkLater(Link link, int events, Action action)
        {
            var due = _linkClock.Elapsed + TimeSpan.FromTicks(link.EventTime.Ticks * events);
            if (due < link.LastDue)
                due = link.LastDue;
            link.LastDue = due;
            At(due, () =>
            {
                if (_links.TryGetValue(link.Handle, out var live) && live == link)
                    action();
            });
        }

        private void Later(TimeSpan delay, Action action)
        {
            At(_linkClock.Elapsed + delay, action);
        }

        private void At(TimeSpan due, Action action)
        {
            _deferred.Add(new Deferred { Due = due, Order = _deferredOrder++, Run = action });
            StartLinkTimer();
        }

        private void StartLinkTimer()
        {
            if (_linkTimer == null)
                _linkTimer = new Timer(OnLinkTick, null, LinkTick, LinkTick);
        }

        /// <summary>
        /// HCI Reset, reboots and Dispose: connections end without events.
        /// </summary>
        private void ResetLinks()
        {
            _links.Clear();
            _deferred.Clear();
            _connecting = null;
            _channelMap = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x1F };
            _linkTimer?.Dispose();
            _linkTimer = null;
        }

        private void OnLinkTick(object state)
        {
            lock (_lock)
            {
                if (_linkTimer == null)
                    return;

                var now = _linkClock.Elapsed;
                try
                {
                    if (_connecting != null)
                        AdvanceConnecting(now);

                    Deferred next;
                    while ((next = _deferred.Where(d => d.Due <= now).OrderBy(d => d.Due).ThenBy(d => d.Order).FirstOrDefault()) != null)
                    {
                        _deferred.Remove(next);
                        next.Run();
                    }

                    if (now - _supervised >= TimeSpan.FromMilliseconds(100))
                    {
                        _supervised = now;
                        SuperviseLinks(now);
                    }
                }
                catch (Exception e)
                {
                    // A peer file being written or an odd key: carry on at the next tick.
                    Trace.WriteLine("Stand-in dongle link: " + e);
                }

                if (_connecting == null && _deferred.Count == 0 && _links.Count == 0)
                {
                    _linkTimer.Dispose();
                    _linkTimer = null;
                }
            }
        }

        private void SuperviseLinks(TimeSpan now)
        {
            foreach (var link in _links.Values.ToList())
            {
                if (File.Exists(link.Peer.Path))
                {
                    link.LostSince = null;
                    continue;
                }

                link.LostSince = link.LostSince ?? now;
                if (now - link.LostSince.Value >= TimeSpan.FromTicks(Math.Min(MaxSupervisionTime.Ticks, link.Timeout * 10 * TimeSpan.TicksPerMillisecond)))
                    DropLink(link, ConnectionTimeout);
            }
        }
    }
}
