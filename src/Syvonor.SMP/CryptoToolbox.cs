/*
 * Implements the byte-level functions used in Bluetooth pairing: the legacy confirm and key
 * functions (C1, S1), resolvable private address checks (Ah, TryResolveIdentity), key-size
 * masking, random numbers, and the CMAC-based functions F4, F5, F6 and G2. Every cipher step goes
 * through either E, the AES block function, or AesCmac, a BouncyCastle CMAC. Ah, C1 and S1 reverse
 * their array arguments before encrypting and reverse their results back. The CMAC functions use
 * their inputs in the order given. No state is kept beyond a logger looked up on each use, and
 * each function checks its argument lengths before computing.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Syvonor.Core;
using Syvonor.Domain;
using Syvonor.Logging;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace Syvonor.SMP {
    /// <summary>
    /// Holds no fields; each method works only from its arguments, so calls need no particular
    /// order.
    /// </summary>
    public static class CryptoToolbox {
        /// <summary>
        /// Fetched from LogManager on every access rather than cached, so each IsDebugEnabled or
        /// Trace check below performs a fresh lookup.
        /// </summary>
        private static ILogger Logger {
            get {
                return LogManager.GetLogger ( typeof ( CryptoToolbox ) );
            }
        }

        /// <summary>
        /// Checks whether the given IRK generate the given resolvable private address
        /// </summary>
        /// <param name="address"></param>
        /// <param name="irk"></param>
        /// <returns></returns>
        public static bool TryResolveIdentity ( Address address, byte[] irk ) {
            if ( address == null ) {
                throw new ArgumentNullException ( "address" );
            }
            if ( irk == null ) {
                throw new ArgumentNullException ( "irk" );
            }
            if ( irk.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "irk" );
            }

            // NOTE: Addresses are reversed for some reason
            var addressBytes = address.ToByteArray ().Reverse ().ToArray ();
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "TryResolveIdentity({0}, {1})",
                               addressBytes.DebugBufferToString (),
                               irk.DebugBufferToString () );
            }

            // After the reversal, the first three bytes are taken as the hash and the next three
            // are passed to Ah as prand; if the address yields fewer than six bytes, prand is
            // short and Ah throws ArgumentException.
            var hash = addressBytes.Take ( 3 ).ToArray ();
            var prand = addressBytes.Skip ( 3 ).Take ( 3 ).ToArray ();

            // Ah reverses its result back to the orientation of its prand argument, so localHash
            // lines up with hash, which comes from the same reversed array.
            var localHash = Ah ( irk, prand );
            // SequenceEqual compares length and every byte; a mismatch means this IRK did not
            // produce the address and is reported as false, not thrown.
            bool result = hash.SequenceEqual ( localHash );
            if ( Logger.IsTraceEnabled ) {
                Logger.Trace ( "prand: {0}, hash: {1}, localHash: {2}, Match: {3}",
                               prand.DebugBufferToString (),
                               hash.DebugBufferToString (),
                               localHash.DebugBufferToString (),
                               result );
            }
            return result;
        }

        /// <summary>
        /// Places prand in the last three bytes of an otherwise zero 16-byte block, encrypts the
        /// block under irk with E, and returns the last three ciphertext bytes.
        /// </summary>
        public static byte[] Ah ( byte[] irk, byte[] prand ) {
            ValidateAhParameters ( irk, prand );

            // The reversed copies replace the parameters, so the caller's arrays are left
            // untouched.
            irk = irk.Reverse ().ToArray ();
            prand = prand.Reverse ().ToArray ();
            if ( ApiLoggingHelpers.IsApiLogEnabled ( Logger ) ) {
                ApiLoggingHelpers.LogApiCall ( Logger, "Ah():\r\n\tirk         : {0}\r\n\tprand       : {1}\r\n", irk.DebugBufferToString (), prand.DebugBufferToString () );
            }

            var r = new byte[16];
            // Bytes 0..12 stay zero; for a reversed prand of {a,b,c}, r is thirteen zero bytes
            // followed by a, b, c.
            Array.Copy ( prand, 0, r, 13, prand.Length );

            // Bytes 13..15 are the low 24 bits of the ciphertext block; reversing them restores
            // the orientation of the prand argument.
            var result = E ( irk, r ).Skip ( 13 ).Take ( 3 ).Reverse ().ToArray ();
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "Result: {0}", result.DebugBufferToString () );
            }
            return result;
        }

        /// <summary>
        /// Treats Random and RandomIdentityAddress as random and any other AddressType as not
        /// random, then delegates to the byte-array overload with each address's ToByteArray
        /// output.
        /// </summary>
        public static byte[] C1 ( byte[] k, byte[] r, byte[] pres, byte[] preq, Address initiatingAddress, Address respondingAddress ) {
            // Only the four fixed-length arrays are checked here; the address byte lengths are
            // checked by the overload it calls.
            ValidateC1Parameters ( k, r, pres, preq );
            var iatRandom = initiatingAddress.AddressType == AddressType.Random || initiatingAddress.AddressType == AddressType.RandomIdentityAddress;
            var ratRandom = respondingAddress.AddressType == AddressType.Random || respondingAddress.AddressType == AddressType.RandomIdentityAddress;
            return C1( k,
                       r,
                       pres,
                       preq,
                       iatRandom,
                       initiatingAddress.ToByteArray (),
                       ratRandom,
                       respondingAddress.ToByteArray () );
        }

        /// <summary>
        /// Computes E(k, E(k, r XOR p1) XOR p2), where p1 packs both pairing commands and the two
        /// address-type flags, and p2 packs both addresses.
        /// </summary>
        public static byte[] C1 ( byte[] k, byte[] r, byte[] pres, byte[] preq, bool iatRandom, byte[] ia, bool ratRandom, byte[] ra ) {
            ValidateC1Parameters ( k, r, pres, preq, ia, ra );
            // k, r, pres and preq become reversed copies, while ia and ra are copied into p2 in
            // the order given, without reversal.
            k   = k.Reverse ().ToArray ();
            r   = r.Reverse ().ToArray ();
            pres = pres.Reverse ().ToArray ();
            preq = preq.Reverse ().ToArray ();

            // Each flag becomes one byte, 1 for random and 0 otherwise, for placement in p1.
            byte iatRandomByte = iatRandom ? (byte)1 : (byte)0;
            byte ratRandomByte = ratRandom ? (byte)1 : (byte)0;

            if ( ApiLoggingHelpers.IsApiLogEnabled ( Logger ) ) {
                ApiLoggingHelpers.LogApiCall (
                    Logger,
                    "C1():\r\n\tk         : {0}\r\n\tr         : {1}\r\n\tpres      : {2}\r\n\tpreq      : {3}\r\n\tiatRandom : {4}\r\n\tia        : {5}\r\n\tratRandom : {6}\r\n\tra        : {7}\r\n",
                    k.DebugBufferToString (),
                    r.DebugBufferToString (),
                    pres.DebugBufferToString (),
                    preq.DebugBufferToString (),
                    iatRandom ? "1" : "0",
                    ia.DebugBufferToString (),
                    ratRandom ? "1" : "0",
                    ra.DebugBufferToString ()
                );
            }

            // p1 layout by index: 0..6 the reversed pres, 7..13 the reversed preq, 14 the
            // responder flag, 15 the initiator flag.
            var p1Array = new byte[16];
            p1Array[15] = iatRandomByte;
            p1Array[14] = ratRandomByte;
            Array.Copy ( preq, 0, p1Array, 7, 7 );
            Array.Copy ( pres, 0, p1Array, 0, 7 );
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "p1Array = {0} ({1})", p1Array.DebugBufferToString (), p1Array.Length );
            }

            // p2 layout: bytes 0..3 stay zero, 4..9 hold ia and 10..15 hold ra; validation
            // guarantees both are exactly six bytes.
            var p2Array = new byte[16];
            Array.Copy ( ia, 0, p2Array, 4, 6 );
            Array.Copy ( ra, 0, p2Array, 10, 6 );
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "p2Array = {0} ({1})", p2Array.DebugBufferToString (), p2Array.Length );
            }

            var rXorP1 = new byte[16];
            for ( var i = 0; i < 16; i++ ) {
                // Have to do it this way, since .Net doesn't support bitwise xor of arrays
                rXorP1[i] = (byte)( r[i] ^ p1Array[i] );
            }

            // The output buffer of this first encryption is XORed with p2 in place, so after the
            // loop it holds E(k, r ^ p1) ^ p2.
            var rXorP1EncypheredByK = E ( k, rXorP1 );
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "E(k, r ^ p1) = {0}", rXorP1EncypheredByK.DebugBufferToString () );
            }

            // Have to do it this way, since .Net doesn't support bitwise xor of arrays
            for ( var i = 0; i < 16; i++ ) {
                rXorP1EncypheredByK[i] = (byte)( rXorP1EncypheredByK[i] ^ p2Array[i] );
            }
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "E(k, r ^ p1) ^ p2 = {0}", rXorP1EncypheredByK.DebugBufferToString () );
            }

            // The second encryption uses the same reversed k as the first.
            var result = E ( k, rXorP1EncypheredByK );
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "E(k, E(k, r ^ p1) ^ p2) = {0}", result.DebugBufferToString () );
            }

            // Reversed back to the byte order of the arguments before returning.
            result = result.Reverse ().ToArray ();
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug ( "Result: {0}", result.DebugBufferToString () );
            }
            return result;
        }

        /// <summary>
        /// Reverses all three inputs, joins bytes 8..15 of the reversed r1 and the reversed r2 into
        /// one block, encrypts it under k, and reverses the ciphertext.
        /// </summary>
        public static byte[] S1 ( byte[] k, byte[] r1, byte[] r2 ) {
            ValidateS1Parameters ( k, r1, r2 );
            k  = k.Reverse ().ToArray ();
            r1 = r1.Reverse ().ToArray ();
            r2 = r2.Reverse ().ToArray ();

            var r = new byte[16];
            // Indices 8..15 of a reversed 16-byte array are the original bytes 7 down to 0, so r
            // holds r1's first eight input bytes reversed, then r2's first eight input bytes
            // reversed.
            Array.Copy ( r1, 8, r, 0, 8 );
            Array.Copy ( r2, 8, r, 8, 8 );
            return E ( k, r ).Reverse ().ToArray ();
        }

        /// <summary>
        /// With actualKeySize 7, indices 0..6 are kept and 7..15 are cleared; with 16 the copy is
        /// returned unchanged.
        /// </summary>
        public static byte[] MaskStkWithKeySize ( byte[] stk, int actualKeySize ) {
            if ( stk == null ) {
                throw new ArgumentNullException ( "stk" );
            }
            if ( stk.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "stk" );
            }
            // Accepted key sizes are 7 through 16 bytes inclusive.
            if ( actualKeySize < 7 || actualKeySize > 16 ) {
                throw new ArgumentOutOfRangeException ( "actualKeySize" );
            }

            // ToArray makes a new array, so the caller's stk is not modified.
            var r = stk.ToArray ();
            if ( actualKeySize != 16 ) {
                for ( int i = actualKeySize; i < 16; i++ ) {
                    r[i] = 0;
                }
            }
            return r;
        }

        /// <summary>
        /// See Bluetooth spec v4.1 vol 3 partH section 2.3.5.1
        /// </summary>
        /// <param name="byteSize"></param>
        /// <returns></returns>
        public static byte[] GetRandomNumber ( int byteSize ) {
            // Zero or negative sizes are rejected before any generator is created.
            if ( byteSize < 1 ) {
                throw new ArgumentOutOfRangeException ( "byteSize" );
            }
            // A new cryptographic generator is created and disposed on each call.
            using ( RandomNumberGenerator randomNumberGenerator = new RNGCryptoServiceProvider () ) {
                var r = new byte[byteSize];
                randomNumberGenerator.GetBytes ( r );
                return r;
            }
        }

        /// <summary>
        /// Replaces AES( .. ) in the bluetooth spec. Defaults to 128 bit encryption.
        /// 
        /// See Bluetooth spec v4.1 vol 3 partH section 2.2
        /// </summary>
        /// <param name="key">128 bits</param>
        /// <param name="plaintextData">128 bits</param>
        /// <returns></returns>
        public static byte[] E ( byte[] key, byte[] plaintextData ) {
            // The arguments go to AesTools.Encrypt as plaintext first and key second, the reverse
            // of E's own parameter order.
            return AesTools.Encrypt ( plaintextData, key );
        }

        /// <summary>
        /// Generation function F4
        /// 
        /// See Bluetooth spec v4.1 vol 3 partH section 2.2.7
        /// </summary>
        /// <param name="u">256 bits</param>
        /// <param name="v">256 bits</param>
        /// <param name="x">128 bits</param>
        /// <param name="z">8 bits</param>
        /// <returns>128 bits</returns>
        public static byte[] F4 ( byte[] u, byte[] v, byte[] x, byte[] z ) {
            if ( u == null ) {
                throw new ArgumentNullException ( "u" );
            }
            if ( u.Length != 32 ) {
                throw new ArgumentException ( "Must be 32 bytes.", "u" );
            }
            if ( v == null ) {
                throw new ArgumentNullException ( "v" );
            }
            if ( v.Length != 32 ) {
                throw new ArgumentException ( "Must be 32 bytes.", "v" );
            }
            if ( x == null ) {
                throw new ArgumentNullException ( "x" );
            }
            if ( x.Length != 16 ) {
                throw new ArgumentException ( "Must be 16 bytes.", "x" );
            }
            if ( z == null ) {
                throw new ArgumentNullException ( "z" );
            }
            if ( z.Length != 1 ) {
                throw new ArgumentException ( "Must be 1 byte.", "z" );
            }
            // PackingHelpers.Combine builds the message from u, v and z, passed in that order, and
            // x is the CMAC key.
            byte[] m = PackingHelpers.Combine ( u, v, z );
            return AesCmac ( x, m );
        }

        /// <summary>
        /// See http://tools.ietf.org/html/rfc4493
        /// </summary>
        /// <param name="k">128 bit</param>
        /// <param name="m">Variable length</param>
        /// <returns>128 bit</returns>
        public static byte[] AesCmac ( byte[] k, byte[] m ) {
            // Receives the tag; with a 128-bit MAC size, DoFinal writes exactly 16 bytes starting
            // at index 0.
            var t = new byte[16];

            var param = new KeyParameter ( k );
            var cmac = new CMac ( new AesEngine (), 128 );
            cmac.Init ( param );
            // The whole message is fed in one call, so m may be of any length, including empty.
            cmac.BlockUpdate ( m, 0, m.Length );

            cmac.DoFinal ( t, 0 );
            return t;
        }

        /// <summary>
        /// Generation function F5
        /// 
        /// See Bluetooth spec v4.1 vol 3 partH section 2.2.8
        /// </summary>
        /// <param name="w">256 bits</param>
        /// <param name="n1">128 bits</param>
        /// <param name="n2">128 bits</param>
        /// <param name="a1">56 bits</param>
        /// <param name="a2">56 bits</param>
        /// <returns>
        /// s is the 128-bit AES-CMAC, T, keyed with salt and 
        /// message w as output of SALT-F5. 
        /// The salt shall be the 128-bit
        /// constant 6C888391AAF5A53860370BDB5A6083BE. 
        /// </returns>
        public static LongTermKey F5 ( byte[] w, byte[] n1, byte[] n2, byte[] a1, byte[] a2 ) {
            if ( w == null ) {
                throw new ArgumentNullException ( "w" );
            }
            if ( w.Length != 32 ) {
                throw new ArgumentException ( "Must be 32 bytes. Was " + w.Length, "w" );
            }
            if (n1 == null) {
                throw new ArgumentNullException ( "n1" );
            }
            if ( n1.Length != 16 ) {
                throw new ArgumentException ( "Must be 16 bytes. Was " + n1.Length, "n1" );
            }
            if (n2 == null) {
                throw new ArgumentNullException ( "n2" );
            }
            if ( n2.Length != 16 ) {
                throw new ArgumentException ( "Must be 16 bytes. Was " + n2.Length, "n2" );
            }
            if (a1 == null) {
                throw new ArgumentNullException ( "a1" );
            }
            if ( a1.Length != 7 ) {
                throw new ArgumentException ( "Must be 7 bytes. Was " + a1.Length, "a1" );
            }
            if (a2 == null) {
                throw new ArgumentNullException ( "a2" );
            }
            if ( a2.Length != 7 ) {
                throw new ArgumentException ( "Must be 7 bytes. Was " + a2.Length, "a2" );
            }
            
            // Computes T, the key for both CMACs below, from w under the fixed salt.
            byte[] t = AesCmac ( new byte[] { 0x6c, 0x88, 0x83, 0x91, 0xaa, 0xf5, 0xa5, 0x38, 0x60, 0x37, 0x0b, 0xdb, 0x5a, 0x60, 0x83, 0xbe }, w );

            byte[] btle = new byte[] {0x62, 0x74, 0x6c, 0x65};
            ushort length = 256;
            // On a little-endian platform, BitConverter gives 256 as 00 01, which the reversal
            // turns into 01 00.
            byte[] lengthLSB = BitConverter.GetBytes ( length ).Reverse ().ToArray ();
            byte[] counter0 = new byte[] {0x00};
            byte[] counter1 = new byte[] {0x01};
            
            // mackey
            byte[] input = counter0.Concat ( btle ).Concat ( n1 ).Concat ( n2 ).Concat ( a1 ).Concat ( a2 ).Concat ( lengthLSB ).ToArray ();
            byte[] aesCmac0 = AesCmac ( t, input );
            // ltk
            input = counter1.Concat ( btle ).Concat ( n1 ).Concat ( n2 ).Concat ( a1 ).Concat ( a2 ).Concat ( lengthLSB ).ToArray ();
            byte[] aesCmac1 = AesCmac ( t, input );
            // The counter 0 output is the MAC key and the counter 1 output is the LTK; the
            // constructor takes ltk first, hence the argument order.
            return new LongTermKey(aesCmac1, aesCmac0);
        }

        /// <summary>
        /// Generation function F6
        /// 
        /// See Bluetooth spec v4.1 vol 3 partH section 2.2.9
        /// </summary>
        /// <param name="w">128 bits</param>
        /// <param name="n1">128 bits</param>
        /// <param name="n2">128 bits</param>
        /// <param name="r">128 bits</param>
        /// <param name="ioCap">24 bits</param>
        /// <param name="a1">56 bits</param>
        /// <param name="a2">56 bits</param>
        /// <returns>128 bits</returns>
        public static byte[] F6 ( byte[] w, byte[] n1, byte[] n2, byte[] r, byte[] ioCap, byte[] a1, byte[] a2 ) {
            if ( w == null ) {
                throw new ArgumentNullException ( "w" );
            }
            if ( w.Length != 16 ) {
                throw new ArgumentException ( "Expected 16 bytes. Was " + w.Length, "w" );
            }
            if ( n1 == null ) {
                throw new ArgumentNullException ( "n1" );
            }
            if ( n1.Length != 16 ) {
                throw new ArgumentException ( "Expected 16 bytes. Was " + n1.Length, "n1" );
            }
            if ( n2 == null ) {
                throw new ArgumentNullException ( "n2" );
            }
            if ( n2.Length != 16 ) {
                throw new ArgumentException ( "Expected 16 bytes. Was " + n2.Length, "n2" );
            }
            if ( r == null ) {
                throw new ArgumentNullException ( "r" );
            }
            if ( r.Length != 16 ) {
                throw new ArgumentException ( "Expected 16 bytes. Was " + r.Length, "r" );
            }
            if ( ioCap == null ) {
                throw new ArgumentNullException ( "ioCap" );
            }
            if ( ioCap.Length != 3 ) {
                throw new ArgumentException ( "Expected 3 bytes. Was " + ioCap.Length, "ioCap" );
            }
            if ( a1 == null ) {
                throw new ArgumentNullException ( "a1" );
            }
            if ( a1.Length != 7 ) {
                throw new ArgumentException ( "Expected 7 bytes. Was " + a1.Length, "a1" );
            }
            if ( a2 == null ) {
                throw new ArgumentNullException ( "a2" );
            }
            if ( a2.Length != 7 ) {
                throw new ArgumentException ( "Expected 7 bytes. Was " + a2.Length, "a2" );
            }

            // m is n1 || n2 || r || ioCap || a1 || a2, which is 16+16+16+3+7+7 = 65 bytes, and w
            // is the CMAC key.
            var m = n1.Concat ( n2 )
                      .Concat ( r )
                      .Concat ( ioCap )
                      .Concat ( a1 )
                      .Concat ( a2 )
                      .ToArray ();
            return AesCmac ( w, m );
        }

        /// <summary>
        /// Generation function G2
        /// 
        /// See Bluetooth spec v4.1 vol 3 partH section 2.2.9
        /// </summary>
        /// <param name="u">256 bits</param>
        /// <param name="v">256 bits</param>
        /// <param name="x">128 bits</param>
        /// <param name="y">128 bits</param>
        /// <returns>32 bits</returns>
        public static byte[] G2 ( byte[] u, byte[] v, byte[] x, byte[] y ) {
            if ( u == null ) {
                throw new ArgumentNullException ( "u" );
            }
            if ( u.Length != 32 ) {
                throw new ArgumentException ( "Must be 32 bytes.", "u" );
            }
            if ( v == null ) {
                throw new ArgumentNullException ( "v" );
            }
            if ( v.Length != 32 ) {
                throw new ArgumentException ( "Must be 32 bytes.", "v" );
            }
            if ( x == null ) {
                throw new ArgumentNullException ( "x" );
            }
            if ( x.Length != 16 ) {
                throw new ArgumentException ( "Must be 16 bytes.", "x" );
            }
            if ( y == null ) {
                throw new ArgumentNullException ( "y" );
            }
            if ( y.Length != 16 ) {
                throw new ArgumentException ( "Must be 16 bytes.", "y" );
            }
            // y, not x, goes into the message, because x is the CMAC key.
            byte[] m = PackingHelpers.Combine ( u, v, y );
            var a = AesCmac ( x, m );
            // Reads the 16-byte tag as big-endian, reduces it modulo 2^32, and returns four
            // big-endian bytes. ToByteArray is little-endian and varies in length. 0x1234 gives
            // {34,12}, which is padded to {34,12,00,00} and reversed to {00,00,12,34}. 0x80000000
            // gives {00,00,00,80,00}, with a sign byte that Take(4) trims before the reversal
            // yields {80,00,00,00}.
            return LeastSignificantByteArrayNormaliser ( ( CreatePositiveBigInteger ( a, false ) % ( (BigInteger)UInt32.MaxValue + 1 ) ).ToByteArray (), 4 ).Reverse ().ToArray ();
        }

        /// <summary>
        /// Puts the bytes in little-endian order and appends a zero as the new most significant
        /// byte, so the top bit is never read as a sign; {FF} becomes {FF,00}, giving 255 instead
        /// of -1.
        /// </summary>
        public static BigInteger CreatePositiveBigInteger ( byte[] a, bool isLittleEndian = true ) {
            if ( a == null ) {
                throw new ArgumentNullException ( "a" );
            }
            var bytes = a;
            // Big-endian input is reversed into the little-endian order the BigInteger constructor
            // reads.
            if ( !isLittleEndian ) {
                bytes = bytes.Reverse ().ToArray ();
            }
            bytes = bytes.Concat ( new byte[1] ).ToArray ();
            return new BigInteger ( bytes );
        }

        /// <summary>
        /// Fits an array to exactly returnLength bytes while keeping its least significant end.
        /// Little-endian {01,02,03,04,05} with length 4 gives {01,02,03,04}, and big-endian gives
        /// {02,03,04,05}. Little-endian {01} is padded to {01,00,00,00}.
        /// </summary>
        public static byte[] LeastSignificantByteArrayNormaliser ( byte[] a, int returnLength, bool isLittleEndian = true ) {
            if ( a == null ) {
                throw new ArgumentNullException ( "a" );
            }
            if ( a.Length >= returnLength ) {
                return ( !isLittleEndian ? a.Skip ( a.Length - returnLength ) : a.Take ( returnLength ) ).ToArray ();
            }
            return ( !isLittleEndian ? new byte[returnLength - a.Length].Concat ( a ) : a.Concat ( new byte[returnLength - a.Length] ) ).ToArray ();
        }

        /// <summary>
        /// Requires a 16-byte irk and a 3-byte prand; a null is reported before a length check on
        /// the same argument.
        /// </summary>
        private static void ValidateAhParameters ( byte[] irk, byte[] prand ) {
            if ( irk == null ) {
                throw new ArgumentNullException ( "irk" );
            }
            if ( irk.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "irk" );
            }
            if ( prand == null ) {
                throw new ArgumentNullException ( "prand" );
            }
            if ( prand.Length != 3 ) {
                throw new ArgumentException ( "Must be 24 bits/3 bytes", "prand" );
            }
        }

        /// <summary>
        /// Requires all three S1 inputs to be 16 bytes, checked in parameter order.
        /// </summary>
        private static void ValidateS1Parameters ( byte[] k, byte[] r1, byte[] r2 ) {
            if ( k == null ) {
                throw new ArgumentNullException ( "k" );
            }
            if ( k.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "k" );
            }
            if ( r1 == null ) {
                throw new ArgumentNullException ( "r1" );
            }
            if ( r1.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "r1" );
            }
            if ( r2 == null ) {
                throw new ArgumentNullException ( "r2" );
            }
            if ( r2.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "r2" );
            }
        }

        /// <summary>
        /// Checks the four fixed-size arrays shared by both C1 overloads; the address-based
        /// overload runs it before reading any AddressType.
        /// </summary>
        private static void ValidateC1Parameters ( byte[] k, byte[] r, byte[] pres, byte[] preq ) {
            if ( k == null ) {
                throw new ArgumentNullException ( "k" );
            }
            if ( k.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "k" );
            }
            if ( r == null ) {
                throw new ArgumentNullException ( "r" );
            }
            if ( r.Length != 16 ) {
                throw new ArgumentException ( "Must be 128 bits/16 bytes", "r" );
            }
            if ( pres == null ) {
                throw new ArgumentNullException ( "pres" );
            }
            if ( pres.Length != 7 ) {
                throw new ArgumentException ( "Must be 56 bits/7 bytes", "pres" );
            }
            if ( preq == null ) {
                throw new ArgumentNullException ( "preq" );
            }
            if ( preq.Length != 7 ) {
                throw new ArgumentException ( "Must be 56 bits/7 bytes", "preq" );
            }
        }

        /// <summary>
        /// Runs the four-array checks first and then requires both addresses to be six bytes, so
        /// the first bad argument in parameter order is the one reported.
        /// </summary>
        private static void ValidateC1Parameters ( byte[] k, byte[] r, byte[] pres, byte[] preq, byte[] ia, byte[] ra ) {
            ValidateC1Parameters ( k, r, pres, preq );
            if ( ia == null ) {
                throw new ArgumentNullException ( "ia" );
            }
            if ( ia.Length != 6 ) {
                throw new ArgumentException ( "Must be 48 bits/6 bytes", "ia" );
            }
            if ( ra == null ) {
                throw new ArgumentNullException ( "ra" );
            }
            if ( ra.Length != 6 ) {
                throw new ArgumentException ( "Must be 48 bits/6 bytes", "ra" );
            }
        }
    }

    /// <summary>
    /// Pairs the two 16-byte outputs of F5; the constructor stores the given arrays by reference,
    /// so later changes to them show through LTK and MacKey.
    /// </summary>
    public class LongTermKey {
        /// <summary>
        /// 128bits
        /// </summary>
        public byte[] LTK { get; }

        /// <summary>
        /// 128bits
        /// </summary>
        public byte[] MacKey { get; }

        /// <summary>
        /// Builds a new 32-byte array on each read, with MacKey in bytes 0..15 and LTK in bytes
        /// 16..31.
        /// </summary>
        public byte[] f5 { get { return MacKey.Concat(LTK).ToArray(); } }

        public LongTermKey(byte[] ltk, byte[] macKey) {
            if (ltk == null) {
                throw new ArgumentNullException("ltk");
            }
            if (ltk.Length != 16) {
                throw new ArgumentException("Must be 16 bytes. Was " + ltk.Length, "ltk");
            }
            if (macKey == null) {
                throw new ArgumentNullException("macKey");
            }
            if (macKey.Length != 16) {
                throw new ArgumentException("Must be 16 bytes. Was " + macKey.Length, "macKey");
            }
            LTK = ltk;
            MacKey = macKey;
        }
    }
}
