// STAND-IN for the Security Manager of a BLE peripheral in range, the responder to Syvonor.SMP's
// SmpController on L2CAP CID 6: Pairing Response within the request (key size the smaller of the
// two, keys to distribute the requested ones within EncKey and IdKey, bonding when both ask), then
// Secure Connections (Public Key on P-256, for Just Works and Numeric Comparison the peer's Confirm
// unsolicited after it, passkey entry bit by bit, DHKey Check with f5/f6) or legacy pairing
// (Confirm and Random checked with c1, STK from s1), the method chosen from both I/O capabilities
// and MITM flags as the Core spec tables say. Once the controller has encrypted the link with the
// key the pairing made (StandInDongle.Link.cs), the peer distributes its keys first: legacy
// Encryption Information and Master Identification (a new random LTK, EDIV, Rand), then Identity
// Information and Identity Address Information. Crypto is real (BouncyCastle AES, AES-CMAC, P-256).
// Peer file keys: io (0 DisplayOnly, 1 DisplayYesNo, 2 KeyboardOnly, 3 NoInputNoOutput (default), 4
// KeyboardDisplay), mitm (1|0, default 0), sc (1|0, default 1), keysize (7..16, default 16),
// passkey (the 6 digits the peer shows or is given; made and kept when a passkey method needs one);
// written by the peer: irk (its identity resolving key, made once), compare (the number it shows
// for Numeric Comparison), and with bonding bond.ltk, bond.ediv, bond.rand (the key the host must
// encrypt with next time, as on HCI), bond.irk, bond.address, bond.addresstype (the host's
// identity, as it distributed it).

using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        private sealed partial class PeerConnection
        {
            // Pairing Failed reasons
            private const byte ConfirmValueFailed = 0x04;
            private const byte CommandNotSupported = 0x07;
            private const byte UnspecifiedReason = 0x08;
            private const byte SmpInvalidParameters = 0x0A;
            private const byte DhKeyCheckFailed = 0x0B;

            private enum Method
            {
                JustWorks,
                NumericComparison,
                Passkey
            }

            /// <summary>
            /// Core spec pairing method per responder (row) and initiator (column) I/O capability:
            /// J Just Works, P passkey entry, N Numeric Comparison (legacy: passkey entry, or Just
            /// Works when both are DisplayYesNo).
            /// </summary>
            private static readonly string[] Methods = { "JJPJP", "JNPJN", "PPPJP", "JJJJJ", "PNPJN" };

            private static readonly SecureRandom Random = new SecureRandom();
            private static readonly byte[] F5Salt = Hex("6C888391AAF5A53860370BDB5A6083BE");

            // Values as the Core spec functions take them (most significant byte first); PDUs
            // ([opcode ...]) as on the air.
            private byte[] _preq;
            private byte[] _pres;
            private bool _sc;
            private bool _bonding;
            private int _keySize;
            private Method _method;
            private int _passkey;
            private byte[] _tk;
            private BigInteger _privateKey;
            private byte[] _publicKey;
            private byte[] _remoteKey;
            private byte[] _dhKey;
            private byte[] _remoteConfirm;
            private byte[] _random;
            private byte[] _remoteRandom;
            private int _round;
            private byte[] _pairingKey;
            private bool _distribute;

            /// <summary>
            /// The key a LE Start Encryption must bring (as on HCI): the one the pairing on this link
            /// made (EDIV 0, Rand 0), else the bonded one its EDIV and Rand name; null when none.
            /// </summary>
            public byte[] LongTermKey(ushort ediv, byte[] rand)
            {
                if (_pairingKey != null && ediv == 0 && rand.All(b => b == 0))
                    return _pairingKey;

                var ltk = _peer.File["bond.ltk"];
                return ltk != null && ediv == _peer.Number("bond.ediv", 0) && rand.SequenceEqual(Hex(_peer.File["bond.rand"] ?? "0000000000000000"))
                    ? Hex(ltk)
                    : null;
            }

            /// <summary>
            /// The link is encrypted with key: after a pairing the peer distributes its keys.
            /// </summary>
            public void Encrypted(byte[] key)
            {
                if (!_distribute || !key.SequenceEqual(_pairingKey))
                    return;

                _distribute = false;
                byte[] ltk = _pairingKey, rand = new byte[8];
                ushort ediv = 0;
                if (!_sc && (_pres[6] & 1) != 0)
                {
                    ltk = Mask(Bytes(16)).Reverse().ToArray();
                    ediv = (ushort)Random.Next(0x10000);
                    rand = Bytes(8);
                    Send(SmpCid, Concat((byte)0x06, ltk));
                    Send(SmpCid, Concat((byte)0x07, ediv, rand));
                }

                if ((_pres[6] & 2) != 0)
                {
                    Send(SmpCid, Concat((byte)0x08, Irk()));
                    Send(SmpCid, Concat((byte)0x09, _peer.AddressType, _peer.Address));
                }

                if (_bonding && (_sc || (_pres[6] & 1) != 0))
                {
                    foreach (var old in new[] { "bond.irk", "bond.address", "bond.addresstype" })
                        _peer.File[old] = null;
                    _peer.File["bond.ltk"] = ToHex(ltk);
                    _peer.File["bond.ediv"] = ediv.ToString(CultureInfo.InvariantCulture);
                    _peer.Save("bond.rand", ToHex(rand));
                }
            }

            private void Smp(byte[] pdu)
            {
                switch (pdu[0])
                {
                    case 0x01:
                        PairingRequest(pdu);
                        break;

                    case 0x0C:
                        PublicKey(pdu);
                        break;

                    case 0x03:
                        PairingConfirm(pdu);
                        break;

                    case 0x04:
                        PairingRandom(pdu);
                        break;

                    case 0x0D:
                        DhKeyCheck(pdu);
                        break;

                    case 0x05:
                        _preq = null;
                        break;

                    case 0x06: // the host's keys (it is the central: only its identity matters)
                    case 0x07:
                    case 0x0A:
                        break;

                    case 0x08 when pdu.Length == 17:
                        if (_bonding)
                            _peer.Save("bond.irk", ToHex(pdu.Skip(1).ToArray()));
                        break;

                    case 0x09 when pdu.Length == 8:
                        if (_bonding)
                        {
                            _peer.File["bond.addresstype"] = pdu[1] == 0 ? "public" : "random";
                            _peer.Save("bond.address", FormatAddress(pdu.Skip(2).ToArray()));
                        }

                        break;

                    default:
                        Fail(CommandNotSupported);
                        break;
                }
            }

            private void Fail(byte reason)
            {
                Send(SmpCid, new byte[] { 0x05, reason });
                _preq = null;
            }

            /// <summary>
            /// [01][IO][OOB][AuthReq][max key size][initiator keys][responder keys]
            /// </summary>
            private void PairingRequest(byte[] pdu)
            {
                if (pdu.Length != 7 || pdu[4] < 7 || pdu[4] > 16)
                {
                    Fail(SmpInvalidParameters);
                    return;
                }

                byte io = (byte)_peer.Number("io", 3);
                bool mitm = _peer.Number("mitm", 0) != 0, sc = _peer.Number("sc", 1) != 0;
                _preq = pdu;
                _sc = sc && (pdu[3] & 0x08) != 0;
                _bonding = (pdu[3] & 0x03) == 1;
                _keySize = Math.Min(pdu[4], Math.Max(7, Math.Min(16, (int)_peer.Number("keysize", 16))));
                _pres = new byte[] { 0x02, io, 0x00, (byte)((_bonding ? 0x01 : 0) | (mitm ? 0x04 : 0) | (sc ? 0x08 : 0)), (byte)_keySize, (byte)(pdu[5] & 3), (byte)(pdu[6] & 3) };
                _publicKey = _remoteKey = _dhKey = _remoteConfirm = _random = _remoteRandom = _pairingKey = null;
                _distribute = false;
                _round = 0;

                char method = io > 4 || pdu[1] > 4 || !mitm && (pdu[3] & 0x04) == 0 ? 'J' : Methods[io][pdu[1]];
                _method = method == 'J' ? Method.JustWorks
                    : method == 'P' ? Method.Passkey
                    : _sc ? Method.NumericComparison
                    : io == 1 && pdu[1] == 1 ? Method.JustWorks
                    : Method.Passkey;
                if (_method == Method.Passkey)
                {
                    if (!int.TryParse(_peer.File["passkey"], out _passkey) || _passkey < 0 || _passkey > 999999)
                    {
                        _passkey = Random.Next(1000000);
                        _peer.Save("passkey", _passkey.ToString("D6", CultureInfo.InvariantCulture));
                    }
                }

                _tk = PasskeyBlock();
                Send(SmpCid, _pres);
            }

            /// <summary>
            /// The passkey as a 128-bit value (zero for the other methods): TK, and r of f6.
            /// </summary>
            private byte[] PasskeyBlock()
            {
                var block = new byte[16];
                if (_method == Method.Passkey)
                    Concat((byte)(_passkey >> 24), (byte)(_passkey >> 16), (byte)(_passkey >> 8), (byte)_passkey).CopyTo(block, 12);
                return block;
            }

            /// <summary>
            /// [0C][X][Y], each least significant byte first.
            /// </summary>
            private void PublicKey(byte[] pdu)
            {
                if (_preq == null || !_sc || _publicKey != null || pdu.Length != 65)
                {
                    Fail(UnspecifiedReason);
                    return;
                }

                var x = pdu.Skip(1).Take(32).Reverse().ToArray();
                var y = pdu.Skip(33).Reverse().ToArray();
                Org.BouncyCastle.Math.EC.ECPoint remote;
                try
                {
                    remote = P256.Curve.ValidatePoint(new BigInteger(1, x), new BigInteger(1, y));
                }
                catch (ArgumentException)
                {
                    Fail(SmpInvalidParameters);
                    return;
                }

                do
                    _privateKey = new BigInteger(256, Random);
                while (_privateKey.SignValue == 0 || _privateKey.CompareTo(P256.N) >= 0);
                var own = P256.G.Multiply(_privateKey).Normalize();
                _publicKey = Concat(own.AffineXCoord.GetEncoded(), own.AffineYCoord.GetEncoded());
                _remoteKey = Concat(x, y);
                _dhKey = remote.Multiply(_privateKey).Normalize().AffineXCoord.GetEncoded();
                Send(SmpCid, Concat((byte)0x0C, PublicX.Reverse().ToArray(), _publicKey.Skip(32).Reverse().ToArray()));

                if (_method != Method.Passkey)
                {
                    _random = Bytes(16);
                    Send(SmpCid, Concat((byte)0x03, F4(PublicX, RemoteX, _random, 0).Reverse().ToArray()));
                }
            }

            private byte[] PublicX => _publicKey.Take(32).ToArray();

            private byte[] RemoteX => _remoteKey.Take(32).ToArray();

            /// <summary>
            /// Passkey entry round r (0..19): 0x80 with bit r of the passkey.
            /// </summary>
            private byte RoundBit => (byte)(0x80 | _passkey >> _round & 1);

            private void PairingConfirm(byte[] pdu)
            {
                if (_preq == null || pdu.Length != 17 || _sc && (_method != Method.Passkey || _publicKey == null))
                {
                    Fail(UnspecifiedReason);
                    return;
                }

                _remoteConfirm = pdu.Skip(1).Reverse().ToArray();
                _random = Bytes(16);
                Send(SmpCid, Concat((byte)0x03, (_sc ? F4(PublicX, RemoteX, _random, RoundBit) : C1(_random)).Reverse().ToArray()));
            }

            private void PairingRandom(byte[] pdu)
            {
                if (_preq == null || pdu.Length != 17 || _random == null || _sc && _publicKey == null || (!_sc || _method == Method.Passkey) && _remoteConfirm == null)
                {
                    Fail(UnspecifiedReason);
                    return;
                }

                _remoteRandom = pdu.Skip(1).Reverse().ToArray();
                if (!_sc || _method == Method.Passkey)
                {
                    var confirm = _remoteConfirm;
                    _remoteConfirm = null;
                    if (!confirm.SequenceEqual(_sc ? F4(RemoteX, PublicX, _remoteRandom, RoundBit) : C1(_remoteRandom)))
                    {
                        Fail(ConfirmValueFailed);
                        return;
                    }
                }

                Send(SmpCid, Concat((byte)0x04, _random.Reverse().ToArray()));
                if (!_sc)
                {
                    // STK = s1(TK, Srand, Mrand)
                    _pairingKey = Mask(Aes128(_tk, Concat(_random.Skip(8).ToArray(), _remoteRandom.Skip(8).ToArray()))).Reverse().ToArray();
                    _distribute = true;
                }
                else if (_method == Method.Passkey)
                {
                    _round++;
                }
                else if (_method == Method.NumericComparison)
                {
                    // g2(PKax, PKbx, Na, Nb) mod 10^6
                    var g2 = Cmac(_remoteRandom, Concat(RemoteX, PublicX, _random));
                    _peer.Save("compare", ((uint)(g2[12] << 24 | g2[13] << 16 | g2[14] << 8 | g2[15]) % 1000000).ToString("D6", CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// Checks Ea = f6(MacKey, Na, Nb, rb, IOcapA, A, B) and answers Eb = f6(MacKey, Nb, Na,
            /// ra, IOcapB, B, A); the LTK of f5, cut to the key size, is the link's key.
            /// </summary>
            private void DhKeyCheck(byte[] pdu)
            {
                if (_preq == null || !_sc || _remoteRandom == null || _dhKey == null || pdu.Length != 17)
                {
                    Fail(UnspecifiedReason);
                    return;
                }

                var a = Concat(_initiator[0], _initiator.Skip(1).Reverse().ToArray());
                var b = Concat(_peer.AddressType, _peer.Address.Reverse().ToArray());
                var t = Cmac(F5Salt, _dhKey);
                byte[] F5(byte counter) => Cmac(t, Concat(counter, Encoding.ASCII.GetBytes("btle"), _remoteRandom, _random, a, b, (byte)0x01, (byte)0x00));
                var macKey = F5(0);
                var r = PasskeyBlock();
                if (!F6(macKey, _remoteRandom, _random, r, IoCap(_preq), a, b).SequenceEqual(pdu.Skip(1).Reverse()))
                {
                    Fail(DhKeyCheckFailed);
                    return;
                }

                Send(SmpCid, Concat((byte)0x0D, F6(macKey, _random, _remoteRandom, r, IoCap(_pres), b, a).Reverse().ToArray()));
                _pairingKey = Mask(F5(1)).Reverse().ToArray();
                _distribute = true;
            }

            /// <summary>
            /// AuthReq, OOB flag, I/O capability of a pairing request or response.
            /// </summary>
            private static byte[] IoCap(byte[] pdu)
            {
                return new[] { pdu[3], pdu[2], pdu[1] };
            }

            /// <summary>
            /// c1(TK, r, preq, pres, iat, ia, rat, ra) = e(k, e(k, r ^ p1) ^ p2) with
            /// p1 = pres || preq || rat || iat and p2 = padding || ia || ra.
            /// </summary>
            private byte[] C1(byte[] r)
            {
                var p1 = Concat(_pres.Reverse().ToArray(), _preq.Reverse().ToArray(), _peer.AddressType, _initiator[0]);
                var p2 = Concat(new byte[4], _initiator.Skip(1).Reverse().ToArray(), _peer.Address.Reverse().ToArray());
                return Aes128(_tk, Xor(Aes128(_tk, Xor(r, p1)), p2));
            }

            private static byte[] F4(byte[] u, byte[] v, byte[] x, byte z)
            {
                return Cmac(x, Concat(u, v, z));
            }

            private static byte[] F6(byte[] w, byte[] n1, byte[] n2, byte[] r, byte[] ioCap, byte[] a1, byte[] a2)
            {
                return Cmac(w, Concat(n1, n2, r, ioCap, a1, a2));
            }

            private static byte[] Cmac(byte[] key, byte[] message)
            {
                var mac = new CMac(new AesEngine(), 128);
                mac.Init(new KeyParameter(key));
                mac.BlockUpdate(message, 0, message.Length);
                var result = new byte[16];
                mac.DoFinal(result, 0);
                return result;
            }

            private static byte[] Xor(byte[] a, byte[] b)
            {
                return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
            }

            /// <summary>
            /// Cuts a key (most significant byte first) to the negotiated size.
            /// </summary>
            private byte[] Mask(byte[] key)
            {
                return key.Select((x, i) => i < 16 - _keySize ? (byte)0 : x).ToArray();
            }

            private static byte[] Bytes(int count)
            {
                var bytes = new byte[count];
                Random.NextBytes(bytes);
                return bytes;
            }

            /// <summary>
            /// The peer's identity resolving key, made once and kept in its file.
            /// </summary>
            private byte[] Irk()
            {
                if (_peer.File["irk"] == null)
                    _peer.Save("irk", ToHex(Bytes(16)));
                return Hex(_peer.File["irk"]);
            }

            private static byte[] Hex(string text)
            {
                return Enumerable.Range(0, text.Length / 2).Select(i => byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
            }

            private static string ToHex(byte[] bytes)
            {
                return string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
