// STAND-IN for the host stack of a BLE peripheral in range (the hearing device), over one
// connection as the dongle's host code (Syvonor.L2CAP, Syvonor.ATT and Syvonor.Communication.Base's
// ATT, Syvonor.GATT, Syvonor.GAP) talks to it:
// - L2CAP: basic frames on ATT (4), signalling (5), SMP (6, StandInDongle.Smp.cs) and the LE
//   credit-based channels. Signalling answers LE Credit Based Connection Request (0x14 -> 0x15, same
//   identifier; only the peer's PSM, key "psm", is accepted: MTU 512, MPS 247, 8 credits), LE Flow
//   Control Credit (0x16) and Disconnection Request (0x06 -> 0x07); anything else gets Command
//   Reject. Each SDU received on a channel (K-frames, the first one led by the SDU length) is
//   echoed back on it, in K-frames within the host's MPS and credits (waiting for 0x16 when they run
//   out), and the K-frames it took are given back as credits.
// - ATT server (MTU 247, key "mtu"): every request is answered, discoveries end with Attribute Not
//   Found, errors carry the request opcode. Database: 1-9 Generic Access (Device Name = key "name",
//   Appearance = key "appearance" (default 0x0A40 hearing aid), Peripheral Preferred Connection
//   Parameters 24..40 x 1.25 ms, latency 0, timeout 4 s, Central Address Resolution 1); 10-18 the
//   service E0F0A000-5C1B-4A0E-9B3C-2F7C1D5E8A10 with E0F0A001 (read, write, write without response,
//   user description "Stand-in value"; initial value key "value" in hex, default 00), E0F0A002
//   (read, notify, indicate, CCCD at 16: it takes each value written to E0F0A001 and is notified/
//   indicated then, and once when the CCCD enables it) and E0F0A003 (read/write, 300 bytes 00 01 02..
//   for blob reads and long writes). Values last while the peer's file does; values up to 512
//   bytes; prepared writes (up to 32) are applied by Execute Write in order, each at its offset.
// - GAP: once connected, the peer reads the host's Device Name (Read By Type 0x2A00 over all
//   handles) and keeps the answer in its file as "central".

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        private sealed partial class PeerConnection
        {
            private const ushort AttCid = 4;
            private const ushort SignallingCid = 5;
            private const ushort SmpCid = 6;
            private const int MaxValueLength = 512;
            private const int PrepareQueueSize = 32;
            private const ushort ChannelMtu = 512;
            private const ushort ChannelMps = 247;
            private const ushort ChannelCredits = 8;

            // ATT error codes
            private const byte InvalidHandle = 0x01;
            private const byte ReadNotPermitted = 0x02;
            private const byte WriteNotPermitted = 0x03;
            private const byte InvalidPdu = 0x04;
            private const byte RequestNotSupported = 0x06;
            private const byte InvalidOffset = 0x07;
            private const byte PrepareQueueFull = 0x09;
            private const byte AttributeNotFound = 0x0A;
            private const byte InvalidAttributeValueLength = 0x0D;
            private const byte UnsupportedGroupType = 0x10;

            private static readonly byte[] ServiceUuid = Uuid128(0xA000);
            private static readonly byte[] ValueUuid = Uuid128(0xA001);
            private static readonly byte[] StatusUuid = Uuid128(0xA002);
            private static readonly byte[] LongUuid = Uuid128(0xA003);

            private sealed class Attribute
            {
                public ushort Handle;
                public byte[] Type;
                public ushort End;
                public int MaxLength = MaxValueLength;
                public Func<byte[]> Read;
                public Action<byte[]> Write;
            }

            private sealed class Channel
            {
                public ushort LocalCid;
                public ushort RemoteCid;
                public ushort RemoteMtu;
                public ushort RemoteMps;
                public int RemoteCredits;
                public int LocalCredits;
                public List<byte> Sdu;
                public int SduLength;
                public int SduFrames;
                public readonly Queue<byte[]> Output = new Queue<byte[]>();
            }

            private readonly StandInPeer _peer;
            private readonly byte[] _initiator;
            private readonly Action<byte[]> _send;
            private readonly List<Attribute> _database;
            private readonly List<Tuple<ushort, ushort, byte[]>> _prepared = new List<Tuple<ushort, ushort, byte[]>>();
            private readonly Dictionary<ushort, Channel> _channels = new Dictionary<ushort, Channel>();
            private ushort _mtu = 23;
            private ushort _statusHandle;
            private ushort _cccd;
            private bool _statusChanged;
            private bool _indicating;
            private bool _indicationWaiting;
            private byte _identifier;

            /// <param name="initiatorType">0 public, 1 random: the host's address as the peer sees it.</param>
            /// <param name="initiator">That address, least significant byte first.</param>
            /// <param name="send">Sends an L2CAP PDU ([length][CID][payload]) to the host.</param>
            public PeerConnection(StandInPeer peer, byte initiatorType, byte[] initiator, Action<byte[]> send)
            {
                _peer = peer;
                _initiator = Concat(initiatorType, initiator);
                _send = send;
                _database = BuildDatabase();
            }

            /// <summary>
            /// Once connected the peer reads the host's Device Name.
            /// </summary>
            public void Connected()
            {
                Send(AttCid, Concat((byte)0x08, (ushort)0x0001, (ushort)0xFFFF, (ushort)0x2A00));
            }

            public void Receive(byte[] pdu)
            {
                var payload = pdu.Skip(4).Take(Le16(pdu, 0)).ToArray();
                switch (Le16(pdu, 2))
                {
                    case AttCid:
                        if (payload.Length > 0)
                            Att(payload);
                        break;

                    case SignallingCid:
                        if (payload.Length >= 4)
                            Signalling(payload);
                        break;

                    case SmpCid:
                        if (payload.Length > 0)
                            Smp(payload);
                        break;

                    default:
                        if (_channels.TryGetValue(Le16(pdu, 2), out var channel))
                            ChannelData(channel, payload);
                        break;
                }
            }

            private void Send(ushort cid, byte[] payload)
            {
                _send(Concat((ushort)payload.Length, cid, payload));
            }

            /// <summary>
            /// The identifier of a signalling request of the peer's own (never 0).
            /// </summary>
            private byte NextIdentifier()
            {
                return ++_identifier == 0 ? ++_identifier : _identifier;
            }

            #region L2CAP signalling and credit-based channels

            private void Signalling(byte[] command)
            {
                byte code = command[0], id = command[1];
                var data = command.Skip(4).Take(Le16(command, 2)).ToArray();
                switch (code)
                {
                    case 0x14 when data.Length >= 10:
                        ChannelRequest(id, data);
                        break;

                    case 0x16 when data.Length >= 4:
                    {
                        var channel = _channels.Values.FirstOrDefault(c => c.RemoteCid == Le16(data, 0));
                        if (channel != null)
                        {
                            channel.RemoteCredits += Le16(data, 2);
                            SendOutput(channel);
                        }

                        break;
                    }

                    case 0x06 when data.Length >= 4:
                        if (_channels.TryGetValue(Le16(data, 0), out var closing) && closing.RemoteCid == Le16(data, 2))
                        {
                            _channels.Remove(closing.LocalCid);
                            Send(SignallingCid, Concat((byte)0x07, id, (ushort)4, data.Take(4).ToArray()));
                        }
                        else
                        {
                            Send(SignallingCid, Concat((byte)0x01, id, (ushort)6, (ushort)0x0002, data.Take(4).ToArray()));
                        }

                        break;

                    case 0x01: // Command Reject of nothing we asked
                    case 0x13: // Connection Parameter Update Response to no request
                        break;

                    default:
                        Send(SignallingCid, Concat((byte)0x01, id, (ushort)2, (ushort)0x0000));
                        break;
                }
            }

            /// <summary>
            /// [LE_PSM][source CID][MTU][MPS][initial credits] -> [destination CID][MTU][MPS]
            /// [initial credits][result]: 0x0002 PSM not supported, 0x0009 invalid source CID,
            /// 0x000A source CID already allocated, 0x000B unacceptable parameters.
            /// </summary>
            private void ChannelRequest(byte id, byte[] data)
            {
                ushort psm = Le16(data, 0), source = Le16(data, 2), mtu = Le16(data, 4), mps = Le16(data, 6);
                ushort result = psm == 0 || psm != _peer.Number("psm", 0) ? (ushort)0x0002
                    : source < 0x0040 || source > 0x007F ? (ushort)0x0009
                    : _channels.Values.Any(c => c.RemoteCid == source) ? (ushort)0x000A
                    : mtu < 23 || mps < 23 || mps > 65533 ? (ushort)0x000B
                    : (ushort)0;
                if (result != 0)
                {
                    Send(SignallingCid, Concat((byte)0x15, id, (ushort)10, new byte[8], result));
                    return;
                }

                ushort local = 0x0040;
                while (_channels.ContainsKey(local))
                    local++;
                var channel = new Channel { LocalCid = local, RemoteCid = source, RemoteMtu = mtu, RemoteMps = mps, RemoteCredits = Le16(data, 8), LocalCredits = ChannelCredits };
                _channels.Add(local, channel);
                Send(SignallingCid, Concat((byte)0x15, id, (ushort)10, local, ChannelMtu, ChannelMps, ChannelCredits, (ushort)0));
            }

            /// <summary>
            /// A K-frame: it uses one of the credits given to the host (none left, or a broken SDU,
            /// ends the channel with a Disconnection Request).
            /// </summary>
            private void ChannelData(Channel channel, byte[] frame)
            {
                if (channel.LocalCredits == 0 || frame.Length > ChannelMps || channel.Sdu == null && frame.Length < 2)
                {
                    _channels.Remove(channel.LocalCid);
                    Send(SignallingCid, Concat((byte)0x06, NextIdentifier(), (ushort)4, channel.RemoteCid, channel.LocalCid));
                    return;
                }

                channel.LocalCredits--;
                channel.SduFrames++;
                if (channel.Sdu == null)
                {
                    channel.SduLength = Le16(frame, 0);
                    channel.Sdu = new List<byte>(frame.Skip(2));
                }
                else
                {
                    channel.Sdu.AddRange(frame);
                }

                if (channel.Sdu.Count < channel.SduLength)
                    return;

                // The echo, cut to the host's MTU, as K-frames of at most its MPS.
                var sdu = channel.Sdu.Take(Math.Min(channel.SduLength, channel.RemoteMtu)).ToArray();
                var frames = Concat((ushort)sdu.Length, sdu);
                for (int offset = 0; offset < frames.Length; offset += channel.RemoteMps)
                    channel.Output.Enqueue(frames.Skip(offset).Take(channel.RemoteMps).ToArray());

                Send(SignallingCid, Concat((byte)0x16, NextIdentifier(), (ushort)4, channel.LocalCid, (ushort)channel.SduFrames));
                channel.LocalCredits += channel.SduFrames;
                channel.Sdu = null;
                channel.SduFrames = 0;
                SendOutput(channel);
            }

            private void SendOutput(Channel channel)
            {
                while (channel.RemoteCredits > 0 && channel.Output.Count > 0)
                {
                    channel.RemoteCredits--;
                    Send(channel.RemoteCid, channel.Output.Dequeue());
                }
            }

            #endregion

            #region ATT

            private static byte[] Uuid16(ushort uuid)
            {
                return Concat(uuid);
            }

            /// <summary>
            /// E0F0xxxx-5C1B-4A0E-9B3C-2F7C1D5E8A10, least significant byte first.
            /// </summary>
            private static byte[] Uuid128(ushort id)
            {
                return Concat(new byte[] { 0x10, 0x8A, 0x5E, 0x1D, 0x7C, 0x2F, 0x3C, 0x9B, 0x0E, 0x4A, 0x1B, 0x5C }, id, (ushort)0xE0F0);
            }

            /// <summary>
            /// A 16-bit UUID in the 128-bit form (on the Bluetooth base UUID) to compare any two.
            /// </summary>
            private static byte[] Long(byte[] uuid)
            {
                return uuid.Length == 16 ? uuid
                    : new byte[] { 0xFB, 0x34, 0x9B, 0x5F, 0x80, 0x00, 0x00, 0x80, 0x00, 0x10, 0x00, 0x00, uuid[0], uuid[1], 0x00, 0x00 };
            }

            private List<Attribute> BuildDatabase()
            {
                var db = new List<Attribute>();
                Attribute Add(byte[] type, Func<byte[]> read, Action<byte[]> write = null)
                {
                    var attribute = new Attribute { Handle = (ushort)(db.Count + 1), Type = type, Read = read, Write = write };
                    db.Add(attribute);
                    return attribute;
                }

                void Service(byte[] uuid) => Add(Uuid16(0x2800), () => uuid);
                Attribute Characteristic(byte properties, byte[] uuid, Func<byte[]> read, Action<byte[]> write = null)
                {
                    var valueHandle = (ushort)(db.Count + 2);
                    Add(Uuid16(0x2803), () => Concat(properties, valueHandle, uuid));
                    return Add(uuid, read, write);
                }

                Service(Uuid16(0x1800));
                Characteristic(0x02, Uuid16(0x2A00), () => Encoding.UTF8.GetBytes(_peer.Name ?? ""));
                Characteristic(0x02, Uuid16(0x2A01), () => Concat(_peer.Number("appearance", 0x0A40)));
                Characteristic(0x02, Uuid16(0x2A04), () => Concat((ushort)24, (ushort)40, (ushort)0, (ushort)400));
                Characteristic(0x02, Uuid16(0x2AA6), () => new byte[] { 0x01 });

                Service(ServiceUuid);
                Characteristic(0x0E, ValueUuid, () => Value("value"), v =>
                {
                    _peer.Values["value"] = v;
                    _peer.Values["status"] = v;
                    _statusChanged = true;
                });
                Add(Uuid16(0x2901), () => Encoding.UTF8.GetBytes("Stand-in value"));
                _statusHandle = Characteristic(0x32, StatusUuid, () => Value("status")).Handle;
                Add(Uuid16(0x2902), () => Concat(_cccd), v =>
                {
                    var cccd = (ushort)(v.Length == 0 ? 0 : v.Length == 1 ? v[0] : Le16(v, 0));
                    _statusChanged = (cccd & ~_cccd & 3) != 0;
                    _cccd = cccd;
                }).MaxLength = 2;
                Characteristic(0x0A, LongUuid, () => Value("long"), v => _peer.Values["long"] = v);

                for (int i = 0; i < db.Count; i++)
                {
                    if (db[i].Type.SequenceEqual(Uuid16(0x2800)))
                        db[i].End = (ushort)(db.Skip(i + 1).FirstOrDefault(a => a.Type.SequenceEqual(Uuid16(0x2800)))?.Handle - 1 ?? db.Count);
                }

                return db;
            }

            private byte[] Value(string name)
            {
                if (!_peer.Values.TryGetValue(name, out var value))
                {
                    var hex = _peer.File["value"] ?? "00";
                    value = name == "long"
                        ? Enumerable.Range(0, 300).Select(i => (byte)i).ToArray()
                        : Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
                    _peer.Values[name] = value;
                }

                return value;
            }

            private static byte[] Error(byte request, ushort handle, byte code)
            {
                return Concat((byte)0x01, request, handle, code);
            }

            private static byte[] Cut(byte[] value, int length)
            {
                return value.Take(Math.Max(0, length)).ToArray();
            }

            private Attribute Find(ushort handle)
            {
                return handle >= 1 && handle <= _database.Count ? _database[handle - 1] : null;
            }

            private IEnumerable<Attribute> Range(byte[] pdu)
            {
                return _database.Where(a => a.Handle >= Le16(pdu, 1) && a.Handle <= Le16(pdu, 3));
            }

            private void Att(byte[] pdu)
            {
                byte op = pdu[0];
                byte[] answer;
                switch (op)
                {
                    case 0x01: // our Device Name read failed
                        return;

                    case 0x09: // [09][length][handle][name]
                        if (pdu.Length >= 4 && pdu[1] >= 2)
                            _peer.Save("central", Encoding.UTF8.GetString(pdu, 4, Math.Min(pdu[1], pdu.Length - 2) - 2));
                        return;

                    case 0x02:
                        if (pdu.Length != 3)
                        {
                            answer = Error(op, 0, InvalidPdu);
                            break;
                        }

                        ushort serverMtu = (ushort)Math.Max(23, Math.Min(517, (int)_peer.Number("mtu", 247)));
                        _mtu = (ushort)Math.Max(23, Math.Min((int)Le16(pdu, 1), serverMtu));
                        answer = Concat((byte)0x03, serverMtu);
                        break;

                    case 0x04:
                    case 0x06:
                    case 0x08:
                    case 0x10:
                        answer = Discovery(pdu);
                        break;

                    case 0x0A:
                    case 0x0C:
                        answer = pdu.Length != (op == 0x0A ? 3 : 5) ? Error(op, 0, InvalidPdu) : Read(op, Le16(pdu, 1), op == 0x0A ? 0 : Le16(pdu, 3));
                        break;

                    case 0x0E:
                    case 0x20:
                        answer = ReadMultiple(pdu);
                        break;

                    case 0x12:
                    case 0x52:
                    {
                        var attribute = pdu.Length < 3 ? null : Find(Le16(pdu, 1));
                        var value = pdu.Skip(3).ToArray();
                        answer = pdu.Length < 3 ? Error(op, 0, InvalidPdu)
                            : attribute == null ? Error(op, Le16(pdu, 1), InvalidHandle)
                            : attribute.Write == null ? Error(op, attribute.Handle, WriteNotPermitted)
                            : value.Length > attribute.MaxLength ? Error(op, attribute.Handle, InvalidAttributeValueLength)
                            : new byte[] { 0x13 };
                        if (answer[0] == 0x13)
                            attribute.Write(value);
                        if (op == 0x52)
                            answer = null;
                        break;
                    }

                    case 0x16:
                    {
                        var attribute = pdu.Length < 5 ? null : Find(Le16(pdu, 1));
                        answer = pdu.Length < 5 ? Error(op, 0, InvalidPdu)
                            : attribute == null ? Error(op, Le16(pdu, 1), InvalidHandle)
                            : attribute.Write == null ? Error(op, attribute.Handle, WriteNotPermitted)
                            : _prepared.Count >= PrepareQueueSize ? Error(op, attribute.Handle, PrepareQueueFull)
                            : Concat((byte)0x17, pdu.Skip(1).ToArray());
                        if (answer[0] == 0x17)
                            _prepared.Add(Tuple.Create(attribute.Handle, Le16(pdu, 3), pdu.Skip(5).ToArray()));
                        break;
                    }

                    case 0x18:
                        answer = pdu.Length != 2 || pdu[1] > 1 ? Error(op, 0, InvalidPdu) : ExecuteWrite(pdu[1] == 1);
                        break;

                    case 0x1B: // the host notifying us of something we never subscribed to
                    case 0xD2: // signed write: not supported, and commands get no answer
                        return;

                    case 0x1D:
                        answer = new byte[] { 0x1E };
                        break;

                    case 0x1E:
                        _indicating = false;
                        if (_indicationWaiting)
                        {
                            _indicationWaiting = false;
                            Indicate();
                        }

                        return;

                    default:
                        answer = (op & 0x40) != 0 ? null : Error(op, 0, RequestNotSupported);
                        break;
                }

                if (answer != null)
                    Send(AttCid, answer);

                if (_statusChanged)
                {
                    _statusChanged = false;
                    if ((_cccd & 1) != 0)
                        Send(AttCid, Concat((byte)0x1B, _statusHandle, Cut(Value("status"), _mtu - 3)));
                    if ((_cccd & 2) != 0)
                        Indicate();
                }
            }

            private void Indicate()
            {
                if (_indicating)
                {
                    _indicationWaiting = true;
                    return;
                }

                _indicating = true;
                Send(AttCid, Concat((byte)0x1D, _statusHandle, Cut(Value("status"), _mtu - 3)));
            }

            /// <summary>
            /// Find Information (04), Find By Type Value (06), Read By Type (08), Read By Group Type
            /// (10): [op][start][end][type or UUID][value]. As many entries of one length as the
            /// MTU takes; none found: Attribute Not Found at the start handle.
            /// </summary>
            private byte[] Discovery(byte[] pdu)
            {
                byte op = pdu[0];
                bool typed = op == 0x08 || op == 0x10;
                if (pdu.Length < 5 || op == 0x04 && pdu.Length != 5 || op == 0x06 && pdu.Length < 7 || typed && pdu.Length != 7 && pdu.Length != 21)
                    return Error(op, 0, InvalidPdu);

                ushort start = Le16(pdu, 1);
                if (start == 0 || start > Le16(pdu, 3))
                    return Error(op, start, InvalidHandle);

                var type = op == 0x04 ? null : Long(pdu.Skip(5).Take(op == 0x06 ? 2 : pdu.Length - 5).ToArray());
                if (op == 0x10 && !type.SequenceEqual(Long(Uuid16(0x2800))) && !type.SequenceEqual(Long(Uuid16(0x2801))))
                    return Error(op, start, UnsupportedGroupType);

                var found = Range(pdu).Where(a => type == null || Long(a.Type).SequenceEqual(type)).ToList();
                if (op == 0x06)
                    found = found.Where(a => a.Read != null && a.Read().SequenceEqual(pdu.Skip(7))).ToList();
                if (found.Count == 0)
                    return Error(op, start, AttributeNotFound);
                if (typed && found[0].Read == null)
                    return Error(op, found[0].Handle, ReadNotPermitted);

                var entries = new List<byte[]>();
                foreach (var attribute in found)
                {
                    byte[] entry;
                    switch (op)
                    {
                        case 0x04:
                            entry = Concat(attribute.Handle, attribute.Type);
                            break;
                        case 0x06:
                            entry = Concat(attribute.Handle, attribute.End != 0 ? attribute.End : attribute.Handle);
                            break;
                        case 0x08:
                            entry = attribute.Read == null ? null : Concat(attribute.Handle, Cut(attribute.Read(), Math.Min(_mtu - 4, 253)));
                            break;
                        default:
                            entry = Concat(attribute.Handle, attribute.End, Cut(attribute.Read(), Math.Min(_mtu - 6, 251)));
                            break;
                    }

                    if (entry == null || entries.Count > 0 && entry.Length != entries[0].Length || 2 + (entries.Count + 1) * entry.Length > _mtu)
                        break;
                    entries.Add(entry);
                }

                var list = entries.SelectMany(e => e).ToArray();
                switch (op)
                {
                    case 0x04:
                        return Concat((byte)0x05, (byte)(found[0].Type.Length == 2 ? 1 : 2), list);
                    case 0x06:
                        return Concat((byte)0x07, list);
                    default:
                        return Concat((byte)(op + 1), (byte)entries[0].Length, list);
                }
            }

            /// <summary>
            /// Read (0A) and Read Blob (0C, Invalid Offset past the end) up to MTU - 1 bytes.
            /// </summary>
            private byte[] Read(byte op, ushort handle, int offset)
            {
                var attribute = Find(handle);
                if (attribute == null)
                    return Error(op, handle, InvalidHandle);
                if (attribute.Read == null)
                    return Error(op, handle, ReadNotPermitted);

                var value = attribute.Read();
                return offset > value.Length
                    ? Error(op, handle, InvalidOffset)
                    : Concat((byte)(op + 1), Cut(value.Skip(offset).ToArray(), _mtu - 1));
            }

            /// <summary>
            /// Read Multiple (0E: values one after the other) and Read Multiple Variable (20: each
            /// led by its length), both cut to MTU - 1.
            /// </summary>
            private byte[] ReadMultiple(byte[] pdu)
            {
                byte op = pdu[0];
                if (pdu.Length < 5 || pdu.Length % 2 == 0)
                    return Error(op, 0, InvalidPdu);

                var values = new List<byte>();
                for (int i = 1; i < pdu.Length; i += 2)
                {
                    var attribute = Find(Le16(pdu, i));
                    if (attribute == null)
                        return Error(op, Le16(pdu, i), InvalidHandle);
                    if (attribute.Read == null)
                        return Error(op, attribute.Handle, ReadNotPermitted);

                    var value = attribute.Read();
                    values.AddRange(op == 0x0E ? value : Concat((ushort)value.Length, value));
                }

                return Concat((byte)(op + 1), Cut(values.ToArray(), _mtu - 1));
            }

            /// <summary>
            /// Applies the prepared writes in order, each at its offset of the value built so far;
            /// an offset past its end or a value too long fails the whole queue.
            /// </summary>
            private byte[] ExecuteWrite(bool write)
            {
                var prepared = _prepared.ToList();
                _prepared.Clear();
                var values = new Dictionary<ushort, byte[]>();
                foreach (var part in write ? prepared : Enumerable.Empty<Tuple<ushort, ushort, byte[]>>())
                {
                    var attribute = Find(part.Item1);
                    var value = values.TryGetValue(part.Item1, out var built) ? built : attribute.Read?.Invoke() ?? new byte[0];
                    if (part.Item2 > value.Length)
                        return Error(0x18, part.Item1, InvalidOffset);
                    values[part.Item1] = value.Take(part.Item2).Concat(part.Item3).ToArray();
                    if (values[part.Item1].Length > attribute.MaxLength)
                        return Error(0x18, part.Item1, InvalidAttributeValueLength);
                }

                foreach (var value in values)
                    Find(value.Key).Write(value.Value);
                return new byte[] { 0x19 };
            }

            #endregion
        }
    }

    internal sealed partial class StandInPeer
    {
        /// <summary>
        /// GATT values written by a host, kept while the file stays.
        /// </summary>
        public Dictionary<string, byte[]> Values { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// A number key, decimal or 0x-hexadecimal.
        /// </summary>
        public ushort Number(string key, ushort fallback)
        {
            string text = File[key];
            return text == null ? fallback
                : text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && ushort.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out var hex) ? hex
                : ushort.TryParse(text, out var number) ? number
                : fallback;
        }

        public void Save(string key, string value)
        {
            File[key] = value;
            File.Save();
        }
    }
}
