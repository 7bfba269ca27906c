using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using Syvonor.SMP.Domain;
using Syvonor.SMP.Exceptions;
using Org.BouncyCastle.Asn1.X9;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.SMP
{
    /// <summary>
    /// LE Secure Connector
    /// </summary>
    public class LeSecureConnector : ILeSecureConnector, IDisposable
    {
        /// <summary>
        /// Different methods of passkey verification exchange
        /// </summary>
        public enum PasskeyVerificationMethod
        {
            /// <summary>
            /// Uses a fixed number of rounds
            /// </summary>
            FixedNumberOfRounds,
            /// <summary>
            /// Android min bits method
            /// </summary>
            MinimumBitsForPasskey,
            /// <summary>
            /// Android max bits method
            /// </summary>
            MaximumBitsForPasskey
        }

        /// <summary>
        /// The response to opcode Use of pairing lookup table for key generation methods for:
        /// Slave/Responding Device is in the rows
        /// Master/Initiating Device is in the columns
        /// </summary>
        private static readonly KeyGenerationMethod[,] MasterToSlaveIoSecureConnectionsMap =
        {
            /*                       DisplayOnly                 DisplayYesNo             KeyboardOnly                  NoInputNoOutput             KeyboardDisplay     */
            /* DisplayOnly */       {KeyGenerationMethod.JustWorks,     KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyEntry,       KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyEntry,},
            /* DisplayYesNo */      {KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyConfirm,KeyGenerationMethod.PasskeyEntry,       KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyConfirm,},
            /* KeyboardOnly */      {KeyGenerationMethod.PasskeyDisplay,KeyGenerationMethod.PasskeyDisplay,KeyGenerationMethod.PasskeyEntry,       KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyDisplay,},
            /* NoInputNoOutput */   {KeyGenerationMethod.JustWorks,     KeyGenerationMethod.JustWorks,     KeyGenerationMethod.JustWorks,          KeyGenerationMethod.JustWorks,     KeyGenerationMethod.JustWorks,},
            /* KeyboardDisplay */   {KeyGenerationMethod.PasskeyDisplay,KeyGenerationMethod.PasskeyConfirm,KeyGenerationMethod.PasskeyEntry,       KeyGenerationMethod.JustWorks,     KeyGenerationMethod.PasskeyConfirm,}
        };

        // Predetermined key pair used in debug mode so that unit tests have known keys to work with. Placeholder values.
        private readonly byte[] _privateKey = new byte[32];

        /// <summary>
        /// Holds the 64-byte public key as X then Y, each 32 bytes big-endian. It stays all zero in
        /// debug mode unless the key pair is generated.
        /// </summary>
        private readonly byte[] _publicKey = new byte[64];

        /// <summary>
        /// A 16-byte big-endian passkey for the DHKey check. It stays all zero for Just Works and
        /// numeric comparison, and the passkey paths right-align the passkey in it only after the
        /// bit rounds succeed.
        /// </summary>
        private readonly byte[] _passkeyBytes;
        private readonly byte[] _masterNonce;
        /// <summary>
        /// Stays null until the first Pairing Random exchange. GenerateLongTermKeyAsync depends on
        /// that to refuse to run before authentication.
        /// </summary>
        private byte[] _slaveNonce;
        private PasskeyVerificationMethod _pkVerificationMethod;
        private readonly ISecurityManager _securityManager;
        private readonly ConnectionHandle _connectionHandle;
        private readonly PairingAgent _pairingAgent;
        private static ILogger Logger => LogManager.GetLogger<LeSecureConnector>();

        /// <summary>
        /// This is assigned before the constructor body runs, so the constructor's key and nonce
        /// generation always use this generator. A generator set later through
        /// RandomNumberGenerator only affects the passkey rounds.
        /// </summary>
        private IRandom _rnd = new RNGCryptoServiceProviderRandom();

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="securityManager"></param>
        /// <param name="connectionHandle"></param>
        /// <param name="pairingAgent"></param>
        /// <param name="isInDebug"></param>
        public LeSecureConnector(ISecurityManager securityManager, ConnectionHandle connectionHandle, PairingAgent pairingAgent, bool isInDebug = false)
        {
            _securityManager = securityManager ?? throw new ArgumentNullException(nameof(securityManager));
            _connectionHandle = connectionHandle;
            _pairingAgent = pairingAgent;

            // In debug mode the constant key pair is kept, so tests see known keys.
            if (!isInDebug)
            {
                // Generate private and public key pair
                _privateKey = GenerateNewEccPrivateKey();
                _publicKey = GenerateNewEccPublicKey(_privateKey);
            }

            _passkeyBytes = new byte[16];

            // The master nonce is drawn once here, and Just Works uses it unchanged. Each passkey
            // round overwrites it, so the long-term key uses the nonce from the last round.
            _masterNonce = new byte[16];
            _rnd.NextBytes(_masterNonce);

            // default option
            PKVerificationMethod = PasskeyVerificationMethod.FixedNumberOfRounds;
            Logger.Debug($"isInDebug:{isInDebug}");
        }

        /// <summary>
        /// The random object used by the machine.
        /// </summary>
        public IRandom RandomNumberGenerator
        {
            // Replacing the generator does not dispose the old one. Passing null throws at the log
            // call, because value.GetType() is read before the assignment.
            set
            {
                Logger.Info("The random number generator was changed to instance of {0}", value.GetType());
                _rnd = value;
            }
        }

        /// <summary>
        /// Passkey verification method
        /// </summary>
        public PasskeyVerificationMethod PKVerificationMethod
        {
            get => _pkVerificationMethod;
            set
            {
                Logger.Debug("Key verification method set to: {0}", value);
                _pkVerificationMethod = value;
            }
        }

        /// <summary>
        /// Returns the public key part of the public/private key pair.
        /// </summary>
        public IReadOnlyList<byte> GetPublicKey()
        {
            // Returns a copy, so callers cannot change the stored key.
            return _publicKey.ToArray();
        }

        /// <summary>
        /// Returns the ECDH shared secret from the passed in public key.
        /// </summary>
        /// <param name="otherPublicKey">The public key received by the client (should be 64b).</param>
        /// <returns></returns>
        public byte[] ComputeDiffieHellmanKey(byte[] otherPublicKey)
        {
            if (otherPublicKey == null)
            {
                throw new ArgumentNullException(nameof(otherPublicKey));
            }
            if (otherPublicKey.Length != 64)
            {
                throw new ArgumentException("The other public key should be 64 bytes. It was : " + otherPublicKey.Length, nameof(otherPublicKey));
            }

            // The format of a P-256 SMP pub key request payload [x-cord][y-cord]
            var pubKeyX = otherPublicKey.Take(32).ToArray(); // X-coord
            var pubKeyY = otherPublicKey.Skip(32).ToArray(); // Y-coord

            // BouncyCastle requires a 33 byte array. If the highest bit is set we need to add a zero so it doesn't think it's a negative number
            if ((pubKeyX[0] & 0x80) != 0)
            {
                pubKeyX = (new byte[] { 0 }).Concat(pubKeyX).ToArray();
            }

            if ((pubKeyY[0] & 0x80) != 0)
            {
                pubKeyY = (new byte[] { 0 }).Concat(pubKeyY).ToArray();
            }

            // The name of this curve in SMP is secp256r1. In BouncyCastle it is known as Prime256v1.
            var spec = ECNamedCurveTable.GetByOid(X9ObjectIdentifiers.Prime256v1);

            // ValidatePoint throws if (x, y) is not on P-256, so an invalid remote key fails here
            // before any multiplication with the private key.
            var pubKey = spec.Curve.ValidatePoint(new Org.BouncyCastle.Math.BigInteger(pubKeyX), new Org.BouncyCastle.Math.BigInteger(pubKeyY));

            var dh = spec.Curve.GetMultiplier().Multiply(pubKey, new Org.BouncyCastle.Math.BigInteger(_privateKey)).Normalize();

            // ToByteArrayUnsigned drops leading zero bytes. For example, an X coordinate of
            // 0x00AB... comes back as 31 bytes.
            var result = dh.AffineXCoord.ToBigInteger().ToByteArrayUnsigned();

            // If the length of the ECDH key is < 32 then left pad with zero's
            if (result.Length < 32)
            {
                var newArray = new byte[32];
                result.CopyTo(newArray, newArray.Length - result.Length);
                return newArray;
            }
            return result;
        }

        /// <summary>
        /// Start a pairing request/response with the master
        /// </summary>
        /// <param name="masterProps">The master props</param>
        /// <param name="slaveProps">The slave props</param>
        /// <param name="pkb">Public key from the client device</param>
        /// <param name="cb">Confirm value from client device</param>
        /// <param name="cancellationToken"></param>
        /// <returns>
        /// A <see cref="Task"/>
        /// </returns>
        public async Task AuthenticateLeSecureConnectionAsync(
            LeSecureConnectorDeviceProperties masterProps,
            LeSecureConnectorDeviceProperties slaveProps,
            byte[] pkb,
            byte[] cb,
            CancellationToken cancellationToken)
        {
            if (masterProps == null)
            {
                throw new ArgumentNullException(nameof(masterProps));
            }
            if (slaveProps == null)
            {
                throw new ArgumentNullException(nameof(slaveProps));
            }
            if (pkb == null)
            {
                throw new ArgumentNullException(nameof(pkb));
            }

            // See tasks 1.1-1.4
            var method = CalculateKeyGenerationMethod(masterProps, slaveProps);

            Logger.Info("Using {0}", method);

            /* 
             * From Spec 5.1.7.5 TASK 3.2
             * When generating the LTK and MAC key:
             * Initiator  = A and Responder  = B for Just Works and Numeric Comparison
             * Initiator  = B and Responder  = A for Passkey Entry and Out Of Band 
             */
            switch (method)
            {
                // cb is checked only on the paths that use it. The passkey paths take their
                // confirm values round by round.
                case KeyGenerationMethod.JustWorks:
                    {
                        if (cb == null)
                        {
                            throw new ArgumentNullException(nameof(cb));
                        }

                        await JustWorksAuthenticationAsync(pkb, cb, cancellationToken).ConfigureAwait(false);
                    }
                    break;
                case KeyGenerationMethod.PasskeyConfirm:
                    {
                        if (cb == null)
                        {
                            throw new ArgumentNullException(nameof(cb));
                        }
                        // Numeric comparison runs the same exchange as Just Works. The six-digit
                        // value returned is then shown for the user to confirm.
                        var passkey = await JustWorksAuthenticationAsync(pkb, cb, cancellationToken).ConfigureAwait(false);

                        // For the purpose of unit testing we don't want to actually log into SC to get the passkey so 
                        // send out an event so the we can test it
                        var data = new PasskeyConfirmEventArgs()
                        {
                            Passkey = passkey,
                        };

                        var success = await _pairingAgent.InvokePasskeyConfirmEventAsync(data, cancellationToken).ConfigureAwait(false);

                        // A rejected comparison throws without sending Pairing Failed. Only the
                        // confirm-value mismatch paths notify the peer.
                        if (!success)
                        {
                            throw new SmpConfirmValueFailedException();
                        }
                    }
                    break;
                case KeyGenerationMethod.PasskeyEntry:
                    {
                        // The responding device will have sent a passkey entry request. 
                        var data = new PasskeyEntryEventArgs();
                        var passkey = await _pairingAgent.InvokePasskeyEntryEventAsync(data, cancellationToken).ConfigureAwait(false);

                        await PasskeyAuthenticationAsync(pkb, passkey, cancellationToken).ConfigureAwait(false);
                        // BitConverter is little-endian on common platforms, so reversing it gives
                        // big-endian bytes. For example, passkey 123456 (0x0001E240) gives 00 01
                        // E2 40 in the last four bytes of _passkeyBytes.
                        var passkeyBytes = BitConverter.GetBytes(passkey).Reverse().ToArray();
                        passkeyBytes.CopyTo(_passkeyBytes, _passkeyBytes.Length - passkeyBytes.Length);
                    }
                    break;
                case KeyGenerationMethod.PasskeyDisplay:
                    {
                        // The responding device will have sent a passkey entry request. 
                        var data = new PasskeyDisplayEventArgs();
                        var passkey = await _pairingAgent.InvokePasskeyDisplayEventAsync(data, cancellationToken).ConfigureAwait(false);

                        // The bit rounds run before the passkey is stored, so a failed round
                        // leaves _passkeyBytes unchanged.
                        await PasskeyAuthenticationAsync(pkb, passkey, cancellationToken).ConfigureAwait(false);
                        var passkeyBytes = BitConverter.GetBytes(passkey).Reverse().ToArray();
                        passkeyBytes.CopyTo(_passkeyBytes, _passkeyBytes.Length - passkeyBytes.Length);
                    }
                    break;
                default:
                    {
                        throw new SmpException("Authentication type {0} is not supported for LE secure pairing.", method);
                    }
            }
        }

        /// <summary>
        /// Generate the long term key
        /// </summary>
        /// <param name="masterProps">The master props.</param>
        /// <param name="slaveProps">The slave props.</param>
        /// <param name="dhKey">The dh key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the long term key for the connection.</returns>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        /// <exception cref="System.InvalidOperationException">AuthenticateLeSecureConnection must be called before generating the long term key.</exception>
        /// <exception cref="Syvonor.SMP.Exceptions.SmpConfirmValueFailedException">Failed to verify the long term key confirm value.</exception>
        public async Task<LongTermKey> GenerateLongTermKeyAsync(
            LeSecureConnectorDeviceProperties masterProps,
            LeSecureConnectorDeviceProperties slaveProps,
            byte[] dhKey,
            CancellationToken cancellationToken)
        {
            Logger.Debug("Generating long term key...");
            if (masterProps == null)
            {
                throw new ArgumentNullException(nameof(masterProps));
            }
            if (slaveProps == null)
            {
                throw new ArgumentNullException(nameof(slaveProps));
            }
            if (dhKey == null)
            {
                throw new ArgumentNullException(nameof(dhKey));
            }
            // This guard is the only thing enforcing the call order, because the slave nonce is
            // set only by an exchange.
            if (_slaveNonce == null)
            {
                throw new InvalidOperationException("AuthenticateLeSecureConnection must be called before generating the long term key.");
            }

            // The initiator is the master device - slave will start a match GenerateLongTermKeyAsync()
            // Note that some vendor Baseband implementations may want initator and responder to be switched
            var ltk = CryptoToolbox.F5(dhKey, _masterNonce, _slaveNonce, masterProps.AddressDataWithFlag, slaveProps.AddressDataWithFlag);
            Logger.Debug("...key generated.");
            
            // For a shorter negotiated key, the most significant bytes are zeroed. For example, a
            // 7-byte key clears indices 0 to 8 and keeps the last 7 bytes.
            if (masterProps.ActualKeySize != 16)
            {
                for (var i = 0;i < 16 - masterProps.ActualKeySize;i++)
                {
                    ltk.LTK[i] = 0;
                }
            }
            // The 3rd task is for the initiator to send a DHKey check containing the ltk check value to the responder
            // F6(MacKey, Na, Nb, ra, brEdrAddr, iocap, A, B)
            var ltkConfirmValue = CryptoToolbox.F6(ltk.MacKey, _masterNonce, _slaveNonce, _passkeyBytes, masterProps.ConnectionParams, masterProps.AddressDataWithFlag, slaveProps.AddressDataWithFlag);
            Logger.Debug("Sending DHKey check request...");
            // The local check value goes out before the slave's value is verified, and the peer
            // replies with its own value.
            var slaveLtkConfirmValue = await SendPairingDHKeyCheckRequestAsync(ltkConfirmValue, cancellationToken).ConfigureAwait(false);
            
            var ltkCheck = CryptoToolbox.F6(ltk.MacKey, _slaveNonce, _masterNonce, _passkeyBytes, slaveProps.ConnectionParams, slaveProps.AddressDataWithFlag, masterProps.AddressDataWithFlag);

            if (!ltkCheck.SequenceEqual(slaveLtkConfirmValue))
            {
                // Failed DHKey confirm check
                await SendPairingFailedAsync(SmpErrorCode.ConfirmValueFailed, cancellationToken).ConfigureAwait(false);
                throw new SmpConfirmValueFailedException("Failed to verify the long term key confirm value.");
            }
            Logger.Debug("Sending DHKey check success. Long term key verified.");
            return ltk;
        }

        /// <summary>
        /// Generate new ECC private key pair
        /// </summary>
        /// <returns>A new ecc private key</returns>
        private byte[] GenerateNewEccPrivateKey()
        {

            var buffer = new byte[32];
            _rnd.NextBytes(buffer);
            // Clear the high bit to avoid a negative integer when BigInteger constructor is called
            buffer[0] &= 127;
            return buffer;
        }

        /// <summary>
        /// Returns byte array of concat(pub key x, pub key y)
        /// </summary>
        /// <param name="sk">private 'key</param>
        /// <returns></returns>
        public static byte[] GenerateNewEccPublicKey(byte[] sk)
        {
            if (sk == null)
            {
                throw new ArgumentNullException(nameof(sk));
            }

            if (sk.Length != 32)
            {
                throw new ArgumentException("Should have been 32 bytes. Was " + sk.Length, nameof(sk));
            }

            // The name of this curve in SMP is secp256r1. In BouncyCastle it is known as Prime256v1.
            var spec = ECNamedCurveTable.GetByOid(X9ObjectIdentifiers.Prime256v1);

            // The public key is the private scalar times the generator point. Normalize converts
            // it to affine coordinates so the X and Y values can be read.
            var dh = spec.Curve.GetMultiplier().Multiply(spec.G, new Org.BouncyCastle.Math.BigInteger(sk)).Normalize();

            // Pads each coordinate to a fixed 32 bytes, so the 64-byte layout that
            // ComputeDiffieHellmanKey splits at byte 32 always holds.
            var pubKeyX = PadEccKeyCoordinate(dh.AffineXCoord.ToBigInteger().ToByteArrayUnsigned());
            var pubKeyY = PadEccKeyCoordinate(dh.AffineYCoord.ToBigInteger().ToByteArrayUnsigned());
            return pubKeyX.Concat(pubKeyY).ToArray();
        }

        /// <summary>
        /// Pads key coordinate with zeros if less than 32 bytes
        /// </summary>
        /// <param name="coordinate"></param>
        /// <returns></returns>
        private static byte[] PadEccKeyCoordinate(byte[] coordinate)
        {
            // Longer arrays are returned unchanged. P-256 coordinates never exceed 32 bytes from
            // ToByteArrayUnsigned.
            if (coordinate.Length >= 32)
            {
                return coordinate;
            }

            var buff = new byte[32];
            coordinate.CopyTo(buff, 32 - coordinate.Length);
            return buff;
        }

        /// <summary>
        /// Use of pairing lookup table for key generation methods
        /// </summary>
        /// <param name="masterProps">The master capabilities and Oob data flags</param>
        /// <param name="slaveProps">The slave capabilities and Oob data flags</param>
        /// <returns>Returns the method to be used for key generation.</returns>
        public static KeyGenerationMethod CalculateKeyGenerationMethod(LeSecureConnectorDeviceProperties masterProps, LeSecureConnectorDeviceProperties slaveProps)
        {
            // 2.3.5.1.7 Step 1.1
            // The matrix here shows the use of Out of Band means the 
            // value of ‘Out of Band Authentication data’ is asymmetric. 
            if (masterProps.OobDataFlags.HasFlag(OobDataFlags.OobAuthPresent) ||
                slaveProps.OobDataFlags.HasFlag(OobDataFlags.OobAuthPresent))
            {
                return KeyGenerationMethod.LeSCOutOfBand;
            }

            // 2.3.5.1.7 Step 1.2
            // First, just works good...
            if (!masterProps.NibelungSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.SecureConnections)
             && !slaveProps.NibelungSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.SecureConnections))
            {
                return KeyGenerationMethod.JustWorks;
            }
            // If the method is not one of the previous, use the version from the lookup table
            return MasterToSlaveIoSecureConnectionsMap[(int)slaveProps.IoCapabilities, (int)masterProps.IoCapabilities];
        }

        /// <summary>
        /// The correct response to the ADU_TASK_SMP_AUTHENTICATION_SLAVE_REQ_IND command.
        /// This API must be called before calling GenerateLongTermKeyAsync().
        /// </summary>
        /// <param name="pkb">Public key from the client device</param>
        /// <param name="cb">Confirm value from client device</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>
        /// A generated passkey will be returned.
        /// Slave will ignore passkey.
        /// </returns>
        /// <exception cref="Syvonor.SMP.Exceptions.SmpConfirmValueFailedException">Confirmation check failed.</exception>
        public async Task<int> JustWorksAuthenticationAsync(byte[] pkb, byte[] cb, CancellationToken cancellationToken)
        {
            Logger.Debug("Initiating Just Works authentication...");

            // First swap the nonce values
            Logger.Debug("Swapping nonce values...");
            // Exchanges the Pairing Random values. The slave nonce received here is what the
            // slave's earlier commitment cb must match.
            var slaveNonce = await SendPairingRandomAsync(_masterNonce, cancellationToken).ConfigureAwait(false);
            _slaveNonce = slaveNonce;

            // Recomputes the slave's commitment from f4(PKbx, PKax, Nb, 0) to confirm that the
            // slave committed to this nonce before revealing it.
            var computedCommittedValue = CryptoToolbox.F4(pkb.Take(32).ToArray(), // Slave's public key - only x
                GetPublicKey().Take(32).ToArray(), // your's -- only x
                _slaveNonce,
                new byte[] { 0 });

            Logger.Debug("Comparing Just Works committment with value from slave...");

            if (!cb.SequenceEqual(computedCommittedValue))
            {
                await SendPairingFailedAsync(SmpErrorCode.ConfirmValueFailed, cancellationToken).ConfigureAwait(false);
                throw new SmpConfirmValueFailedException("Commitment confirmation failed.");
            }

            var negotiatedPkA = GetPublicKey().Take(32).ToArray(); // PkA is this device's
            var negotiatedPkB = pkb.Take(32).ToArray(); // PkB is the remote device

            var gResult = CryptoToolbox.G2(negotiatedPkA, negotiatedPkB, _masterNonce, _slaveNonce);

            // Account for endianness 
            Array.Reverse(gResult);

            // The low 32 bits modulo 1,000,000 give a value from 0 to 999999 for display. For
            // example, 0x12345678 (305419896) gives 419896.
            var key = (BitConverter.ToUInt32(gResult, 0) % 1_000_000);

            Logger.Debug("...Just Works authentication complete.");

            return (int)key;
        }

        /// <summary>
        /// The correct response to the ADU_TASK_SMP_AUTHENTICATION_SLAVE_REQ_IND command when doing passkey authentication.
        /// </summary>
        /// <param name="slavePublicKey"></param>
        /// <param name="passkey"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task PasskeyAuthenticationAsync(byte[] slavePublicKey, int passkey, CancellationToken cancellationToken)
        {
            Logger.Debug("Initiating Passkey authentication...");
            switch (PKVerificationMethod)
            {
                case PasskeyVerificationMethod.FixedNumberOfRounds:
                    await PasskeyAuthenticationWithFixedNumExchangesAsync(slavePublicKey, passkey, cancellationToken).ConfigureAwait(false);
                    break;
                case PasskeyVerificationMethod.MinimumBitsForPasskey:
                    await PasskeyAuthenticationWithMinBitCountExchangesAsync(slavePublicKey, passkey, cancellationToken).ConfigureAwait(false);
                    break;
                case PasskeyVerificationMethod.MaximumBitsForPasskey:
                    await PasskeyAuthenticationWithMaxBitCountExchangesAsync(slavePublicKey, passkey, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    await SendPairingFailedAsync(SmpErrorCode.UnspecifiedReason, cancellationToken).ConfigureAwait(false);
                    throw new SmpException("Unhandled passkey authentication method specified: {0}", PKVerificationMethod);
            }
            Logger.Debug("...Passkey authentication complete.");
        }

        /// <summary>
        /// Remote Passkey verification using fixed number of exchanges implementation
        /// </summary>
        /// <param name="slavePublicKey"></param>
        /// <param name="passkey"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task PasskeyAuthenticationWithFixedNumExchangesAsync(byte[] slavePublicKey, int passkey, CancellationToken cancellationToken)
        {
            Logger.Debug("Passkey authentication with fixed number of exchanges. (20 rounds).");
            // Each round uses the lowest bit and then shifts right. Round i therefore checks bit
            // i, for example bit 0 of 123456, which is 0.
            var passkeyBuff = passkey;

            // Twenty rounds cover every bit of a six-digit passkey, because 999999 is less than
            // 2^20.
            for (var i = 0; i < 20; i++)
            {
                Logger.Debug("Passkey Authentication confirm and check round {0}", i + 1);
                await PasskeyBitConfirmationExchangeAsync(slavePublicKey, passkeyBuff, cancellationToken).ConfigureAwait(false);
                passkeyBuff >>= 1;
            }
        }

        /// <summary>
        /// Remote Passkey verification using min bit count implementation
        /// </summary>
        /// <param name="slavePublicKey"></param>
        /// <param name="passkey"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task PasskeyAuthenticationWithMinBitCountExchangesAsync(byte[] slavePublicKey, int passkey, CancellationToken cancellationToken)
        {
            Logger.Debug("Passkey authentication with min bit count exchanges.");
            var counter = 0; // Count exchanges for debugging purposes
            var passkeyBuff = passkey;

            // Continue doing bit exchanges until there are no bits left in the passkey
            while (passkeyBuff > 0)
            {
                Logger.Debug("Passkey Authentication confirm and check round {0}", ++counter);
                await PasskeyBitConfirmationExchangeAsync(slavePublicKey, passkeyBuff, cancellationToken).ConfigureAwait(false);
                passkeyBuff >>= 1;
            }
        }

        /// <summary>
        /// Remote Passkey verification using max bit count implementation
        /// </summary>
        /// <param name="slavePublicKey"></param>
        /// <param name="passkey"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task PasskeyAuthenticationWithMaxBitCountExchangesAsync(byte[] slavePublicKey, int passkey, CancellationToken cancellationToken)
        {
            // The max bit count is calculated based on the number of digits in the max 
            // passkey num. i.e. 999999 is the max passkey and this has 6 digits so the max bit count will be 20
            var numDigits = 999999.ToString().Length;
            var maxExchangesVal = (int)Math.Pow(10, numDigits) - 1;
            var numBits = 0;
            for (var i = maxExchangesVal; i > 0; i >>= 1) { numBits++; }

            Logger.Debug("Passkey authentication with max bit count exchanges. ({0} rounds).", numBits);
            var passkeyBuff = passkey;

            for (var i = 0; i < numBits; i++)
            {
                Logger.Debug("Passkey Authentication confirm and check round {0}", i + 1);
                await PasskeyBitConfirmationExchangeAsync(slavePublicKey, passkeyBuff, cancellationToken).ConfigureAwait(false);
                passkeyBuff >>= 1;
            }
        }

        /// <summary>
        /// Remote passkey authentication confirmation exchange
        /// </summary>
        /// <param name="slavePublicKey"></param>
        /// <param name="passkeyBuff"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task PasskeyBitConfirmationExchangeAsync(byte[] slavePublicKey, int passkeyBuff, CancellationToken cancellationToken)
        {
            // A fresh nonce is drawn for every round. Reusing one across rounds would let earlier
            // rounds reveal it.
            _rnd.NextBytes(_masterNonce);

            // Get the latest passkey bit
            var passkeyBit = new byte[] { (byte)((passkeyBuff & 1) | 0x80) };

            var committedValue = CryptoToolbox.F4(GetPublicKey().Take(32).ToArray(), // only x
                slavePublicKey.Take(32).ToArray(), // only x
                _masterNonce,
                passkeyBit);

            Logger.Debug("Send/receive confirm values...");

            // Send the confirm value and wait for the slaves confirm value            
            var slaveConfirmValue = await SendPairingConfirmAsync(committedValue, cancellationToken).ConfigureAwait(false);

            Logger.Debug("Send/receive nonce values...");

            // Send the nonce and wait for the slave's nonce
            var slaveNonce = await SendPairingRandomAsync(_masterNonce, cancellationToken).ConfigureAwait(false);

            _slaveNonce = slaveNonce;

            // Compare the confirm value and nonce to ensure we're safe
            var check = CryptoToolbox.F4(slavePublicKey.Take(32).ToArray(), // only x
                GetPublicKey().Take(32).ToArray(), // only x
                _slaveNonce,
                passkeyBit);

            if (!slaveConfirmValue.SequenceEqual(check))
            {
                Logger.Error("Failed confirm value check.");
                await SendPairingFailedAsync(SmpErrorCode.ConfirmValueFailed, cancellationToken).ConfigureAwait(false);
                throw new SmpConfirmValueFailedException("Failed to generate the same confirm value as the slave's confirm value");
            }
            Logger.Debug("Bit confirmation success.");
        }

        /// <summary>
        /// Sends opcode Pairing DHKey Check and waits for the slave to send back its Pairing DHKey Check
        /// </summary>
        /// <param name="ltkConfirmValue"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<byte[]> SendPairingDHKeyCheckRequestAsync(byte[] ltkConfirmValue, CancellationToken cancellationToken)
        {
            return await ExchangeWithSlaveAsync(SmpOpcode.PairingDhKeyCheck, ltkConfirmValue, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends opcode Pairing Random and waits for the slave to send back its Pairing Random
        /// </summary>
        /// <param name="nonceValue"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<byte[]> SendPairingRandomAsync(byte[] nonceValue, CancellationToken cancellationToken)
        {
            return await ExchangeWithSlaveAsync(SmpOpcode.PairingRandom, nonceValue, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends opcode Pairing Confirm and waits for the slave to send back its Pairing Confirm
        /// </summary>
        /// <param name="confirmValue"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<byte[]> SendPairingConfirmAsync(byte[] confirmValue, CancellationToken cancellationToken)
        {
            return await ExchangeWithSlaveAsync(SmpOpcode.PairingConfirm, confirmValue, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the specified data with the specified Op-Code to the remote device
        /// </summary>
        /// <param name="opCode"></param>
        /// <param name="dataToSend"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<byte[]> ExchangeWithSlaveAsync(SmpOpcode opCode, byte[] dataToSend, CancellationToken cancellationToken)
        {
            if (dataToSend == null)
            {
                throw new ArgumentNullException(nameof(dataToSend));
            }
            if (dataToSend.Length != 16)
            {
                throw new ArgumentException("Data to send must be 16 bytes. It was " + dataToSend.Length, nameof(dataToSend));
            }

            // The payload is reversed to little-endian for the wire, and the reply is reversed
            // back below. Callers always work in big-endian.
            var dataReceived = await _securityManager.SendCommandAsync<GenericDataResponse>(_connectionHandle, opCode, dataToSend.Reverse().ToArray(), opCode, cancellationToken).ConfigureAwait(false);
            var result = dataReceived.Value;

            // Every opcode used here carries exactly 16 bytes, so any other reply length is
            // rejected.
            if (result.Length != 16)
            {
                throw new SmpException("Invalid response received to opcode: {0}", opCode);
            }
            return result.Reverse().ToArray();
        }

        /// <summary>
        /// Sends a pairing failed command with the specified error code
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task SendPairingFailedAsync(SmpErrorCode errorCode, CancellationToken cancellationToken)
        {
            var payload = new[] { (byte)errorCode };
            await _securityManager.SendCommandNoResponseAsync(_connectionHandle, SmpOpcode.PairingFailed, payload, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the random number generator
        /// </summary>
        public void Dispose()
        {
            _rnd?.Dispose();
        }
    }
}
