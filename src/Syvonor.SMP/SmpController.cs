/*
 * Runs the initiator side of LE Security Manager pairing and encryption for one connection.
 * PerformBondingAsync sends a Pairing Request and checks the reply. It then gets a key in one of
 * two ways: LE Secure Connections through LeSecureConnector, or the legacy confirm/random
 * exchange. RestoreBondAsync then starts encryption over HCI, waits for the peer's distributed
 * keys and sends ours. Incoming SMP PDUs arrive through the opcode-to-handler table that
 * GetResponseHandler exposes; some handlers complete a pending request, while key handlers fill
 * private fields and count down _waitForKeysEvent, which the encryption methods await. Peer
 * Security Requests are dropped while bonding, awaiting a Pairing Response or starting encryption;
 * otherwise they go to OnSecurityRequest, or are answered with Pairing Failed when no handler is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using Syvonor.SMP.Domain;
using Syvonor.SMP.Exceptions;
using Syvonor.SMP.Exceptions.Response;

namespace Syvonor.SMP
{
    /// <summary>
    /// Holds pairing state for the single IConnection given to its constructor: request and
    /// response bytes, the negotiated key size, received keys and the flags read by the security
    /// request handler. Dispose clears subscribers and the key countdown.
    /// </summary>
    public class SmpController : BaseController, ISmpController, IDisposable
    {
        /// <summary>
        /// Upper bound on waiting for the peer's key distribution PDUs after encryption starts;
        /// RestoreBondAsync and RefreshEncryptionAsync throw SmpException when it elapses.
        /// </summary>
        private static TimeSpan MaxWaitForKeysTime { get; } = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Bound on acquiring the security manager's bonding lock in RestoreBondAsync; when it
        /// elapses no start-encryption command is sent and an SmpException is thrown.
        /// </summary>
        private static TimeSpan MaxWaitGetBondingLockTime { get; } = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Bound on waiting for the unsolicited peer confirm value in Secure Connections; on expiry
        /// Pairing Failed (UnspecifiedReason) is sent before the error is thrown.
        /// </summary>
        private static TimeSpan MaxWaitForSlaveJustWorksConfirmValue { get; } = TimeSpan.FromSeconds(10.0);
        /// <summary>
        /// Pause in test mode after Secure Connections authentication during which a
        /// NumericComparisonFailed error from the peer is awaited before the LTK is generated.
        /// </summary>
        private static TimeSpan WaitForNumericComparisonWhenTestingPeriod { get; } = TimeSpan.FromSeconds(2.0);
        /// <summary>
        /// Fetched from LogManager on every access rather than stored; ValidateAll also hands it to
        /// the base constructor.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<SmpController>();

        private readonly IConnection _connection;
        private readonly ISecurityManager _smpManager;
        private readonly IHciController _hciController;
        /// <summary>
        /// The six request bytes exactly as sent, without the opcode; SendPairingConfirmAsync and
        /// VerifySConfirm put the PairingRequest opcode in front to rebuild the full request for
        /// C1.
        /// </summary>
        private byte[] _lastPairingRequestNoOpCodeSend;
        /// <summary>
        /// The whole Pairing Response PDU including its opcode byte, saved by
        /// PairingResponseHandler and passed unchanged to C1, so both C1 request and response
        /// inputs carry the opcode.
        /// </summary>
        private byte[] _lastPairingResponseReceived;
        /// <summary>
        /// Negotiated key size in bytes; it masks the legacy STK and every received LTK, and
        /// KeySize exposes it only once the link is marked encrypted.
        /// </summary>
        private int _actualKeySize;
        /// <summary>
        /// Set only while SendPairingRequestAsync awaits the Pairing Response;
        /// SecurityRequestHandlerAsync drops Security Requests while it is true.
        /// </summary>
        private bool _waitingForPairingResponse = false;
        /// <summary>
        /// Set around the HCI start-encryption call in RestoreBondAsync so that Security Requests
        /// arriving during that call are ignored.
        /// </summary>
        private bool _encryptionInProgress = false;

        /// <summary>
        /// Keys from the key distribution phase, written by the PDU handlers or copied from the
        /// identity when RestoreBondAsync skips encryption. They persist between calls, so a later
        /// identity built from them can reuse values from an earlier exchange.
        /// </summary>
        private byte[] _ltk;
        private ushort _ediv;
        private byte[] _rand;
        private byte[] _irk;
        private byte[] _csrk;
        private Address _identityAddress;

        /// <summary>
        /// Countdown armed before encryption starts. Each key distribution handler signals it once
        /// and the encryption methods await zero; it is disposed and set to null after each use,
        /// and the handlers tolerate null.
        /// </summary>
        private AsyncCountdownEvent _waitForKeysEvent;
        /// <summary>
        /// Created per controller; PerformBondingAsync consults it with an address-pair key before
        /// every attempt and resets that key after a successful phase 2.
        /// </summary>
        private readonly IThrottleMonitor _throttleMonitor = new PairingFailureThrottleMonitor();

        public event AsyncEventHandler<SecurityRequestEventArgs> OnSecurityRequest;
        public event AsyncEventHandler<SmpErrorEventArgs> OnSmpError;
        /// <summary>
        /// Receives Pairing Confirm values that arrive with no pending request.
        /// LESecurePairing_Phase2Async subscribes to it and sets it to null in its finally block.
        /// </summary>
        private AsyncEventHandler<byte[]> _onConfirmValueReceived;

        /// <summary>
        /// Built once in the constructor and only read afterwards, through GetResponseHandler.
        /// </summary>
        private readonly Dictionary<SmpOpcode, ResponseHandler> _responseHandlers;

        public bool IsEncrypted { get; private set; }

        public bool IsBonded { get; private set; }

        public NibelungSecurityCapabilities Capabilities { get; private set; }

        public ConnectedDeviceIdentity ConnectedDeviceIdentity { get; private set; }

        /// <summary>
        /// Zero whenever the link is not marked encrypted, even if a key size was already
        /// negotiated.
        /// </summary>
        public int KeySize => IsEncrypted ? _actualKeySize : 0;

        /// <summary>
        /// False until an identity has been stored on this controller.
        /// </summary>
        public bool Authenticated => ConnectedDeviceIdentity != null && ConnectedDeviceIdentity.Authenticated;

        /// <summary>
        /// Common signature of every handler in the table. packet is the whole SMP PDU with the
        /// opcode in byte 0, so handlers skip one byte to reach the payload. wfr is the waiter of
        /// the pending request to complete; PairingConfirmHandlerAsync treats a null wfr as an
        /// unsolicited PDU.
        /// </summary>
        internal delegate Task ResponseHandler(
            byte[] packet,
            WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle,
            ISecurityManager securityManager,
            CancellationToken cancellationToken);

        /// <summary>
        /// ValidateAll is evaluated as the base constructor argument, so null dependencies throw
        /// before the base class receives the connection.
        /// </summary>
        public SmpController(IConnection connection, IHciController hciController, ISecurityManager smpManager) : base(ValidateAll(connection, hciController, smpManager), connection)
        {
            _connection = connection;
            _smpManager = smpManager;
            _hciController = hciController;
            _responseHandlers = GetResponseHandlerMap();
            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", GetType().Name, connection.ConnectionHandle);
        }

        /// <summary>
        /// Bonds as initiator in three phases. The order is: throttle check, parameter checks,
        /// building AuthReq and key distribution, state Bonding, request/response, phase 2 by
        /// Secure Connections or legacy, then key exchange and encryption. Any exception restores
        /// the previous connection state and clears Capabilities before it is rethrown.
        /// </summary>
        public async Task<ConnectedDeviceIdentity> PerformBondingAsync(PerformBondingParms parms, CancellationToken cancellationToken)
        {
            if (parms == null) throw new ArgumentNullException(nameof(parms));
            if (parms.LocalAddress == null) throw new ArgumentNullException(nameof(parms.LocalAddress));
            if (parms.PairingAgent == null) throw new ArgumentNullException(nameof(parms.PairingAgent));
            
            // Each attempt starts with this flag cleared; SendPairingRequestAsync sets it again
            // only around its own send.
            _waitingForPairingResponse = false;

            // The throttle key is our over-the-air address string followed by the peer's, both
            // cast to AddressWithoutType. Two address values with different types therefore share
            // one throttle entry.
            var throttlingId = (string)(AddressWithoutType)ConnectionInfo.OurOtaAddress + (string)(AddressWithoutType)ConnectionInfo.PeerOtaAddress;
            var executionAttemptWaitTime = _throttleMonitor.ExecutionWaitTime(throttlingId);
            // A non-zero wait means this address pair is still inside a wait period. The attempt
            // is refused before any PDU is sent or the connection state changes.
            if (executionAttemptWaitTime != TimeSpan.Zero)
            {
                Logger.Debug("Bonding attempted in a wait-period after too many failed bonding attempts. Retry available in {0:0.0} seconds.", executionAttemptWaitTime.TotalSeconds);
                throw new SmpRepeatedAttemptsException("Bonding attempted in a wait-period after too many failed bonding attempts. Try again later.");
            }

            // Only the caller's bounds are checked here; SendPairingRequestAsync separately
            // rejects a maximum outside 7 to 16.
            SmpHelpers.ValidateKeySize(parms.MinKeySize, parms.MaxKeySize);

            LogApiCall("PerformBonding: \r\n{0}", parms);
            if (parms.InTestMode)
            {
                ControllerLogDebug("*** PTS Test Mode has been enabled ***");
            }

            // CALCULATE THE SECURITY PARAMETERS
            var ioCapabilities = parms.Capabilities;
            // AuthReq is built from the parameters. Example: RequestBonding and
            // UseSecureConnections set, KeyboardDisplay I/O and no override gives Bonding |
            // SecureConnections | Mitm. With RequestMITMOverride false the Mitm bit stays clear
            // whatever the I/O capability; with it null, only NoInputNoOutput leaves Mitm out.
            var securityCapabilities = parms.RequestBonding ? NibelungSecurityCapabilities.Bonding : NibelungSecurityCapabilities.None;
            if (parms.UseSecureConnections)
            {
                securityCapabilities |= NibelungSecurityCapabilities.SecureConnections;
            }

            if (parms.RequestMITMOverride != null)
            {
                Logger.Debug("Overriding MITM Request with test setting: {0}", parms.RequestMITMOverride.Value);
                if (parms.RequestMITMOverride == true)
                {
                    // tester wants MITM true
                    securityCapabilities |= NibelungSecurityCapabilities.Mitm;
                }
            }
            else
            {
                // Request the MITM protection flag unless the 
                // I/O capabilities is set to "None"
                if (ioCapabilities != IoCapabilities.NoInputNoOutput)
                {
                    securityCapabilities |= NibelungSecurityCapabilities.Mitm;
                }
            }

            // What keys do we want to receive from the other device?
            var wantsIdKey = parms.Irk != null && !parms.Irk.All(b => b == byte.MinValue);
            // We offer our ID key only when an IRK is given and has a non-zero byte, and our Enc
            // key only when InitiatorEncKeyDistribution is set.
            var initiatorKeyFormats = wantsIdKey ? LeKeyDistributionFormats.SendIdKey : LeKeyDistributionFormats.None;
            initiatorKeyFormats |= parms.InitiatorEncKeyDistribution ? LeKeyDistributionFormats.SendEncKey : LeKeyDistributionFormats.None;

            // From the responder we always request both the Enc key and the ID key;
            // VerifyPairingResponseAsync rejects any responder bit beyond these.
            var slaveKeyFormats = LeKeyDistributionFormats.SendEncKey | LeKeyDistributionFormats.SendIdKey;

            var responderKeyFormats = slaveKeyFormats;

            // What out-of-band flags should we use in the pairing request?
            var oobFlags = parms.OobDataFlags;

            // Debug output is built only when debug logging is on, to avoid formatting the flag
            // sets otherwise.
            if (Logger.IsDebugEnabled)
            {
                ControllerLogDebug("ioCapabilities: {0}", ioCapabilities);
                ControllerLogDebug("securityCapabilities: {0}", securityCapabilities);
                ControllerLogDebug("initiatorKeyFormats: {0}", initiatorKeyFormats);
                ControllerLogDebug("responderKeyFormats: {0}", responderKeyFormats);
                ControllerLogDebug("oobFlags: {0}", oobFlags);
            }

            // SetConnectionState returns the previous state, which is kept to restore on failure
            // or when no identity results. The Bonding state also makes
            // SecurityRequestHandlerAsync ignore peer Security Requests.
            var oldState = SetConnectionState(ConnectionState.Bonding);

            try
            {
                // Sends the Pairing Request and waits for the Pairing Response, which arrives
                // through PairingResponseHandler; the request bytes and raw response are both
                // saved for the legacy confirm computation.
                var response = await SendPairingRequestAsync(
                    ioCapabilities,
                    oobFlags,
                    securityCapabilities,
                    parms.MaxKeySize,
                    initiatorKeyFormats,
                    responderKeyFormats,
                    cancellationToken).ConfigureAwait(false);

                // Sends Pairing Failed and throws on an out-of-range reply. The code below can
                // then rely on the peer's I/O capability indexing the legacy table and on its key
                // size lying between the minimum and maximum.
                await VerifyPairingResponseAsync(
                    initiatorKeyFormats,
                    responderKeyFormats,
                    parms.MinKeySize,
                    parms.MaxKeySize,
                    parms.SecureConnectionsOnly,
                    securityCapabilities,
                    response,
                    cancellationToken).ConfigureAwait(false);

                ControllerLogDebug("PHASE 1 - The handshake - Request/Response done");

                // The check above already rejected a peer maximum above parms.MaxKeySize, so this
                // equals the peer's value. Example: our 16 and peer 10 gives 10.
                _actualKeySize = Math.Min(parms.MaxKeySize, response.MaxEncryptionKeySize);

                ConnectedDeviceIdentity bondConnectedDeviceIdentity;

                // Secure Connections runs only when both our AuthReq and the peer's carry the
                // flag; a peer that sets it without our request is paired the legacy way.
                if (securityCapabilities.HasFlag(NibelungSecurityCapabilities.SecureConnections) &&
                    response.AuthReq.HasFlag(NibelungSecurityCapabilities.SecureConnections))
                {
                    // Both sides carry the negotiated key size. The peer side gets a null IRK
                    // because only ours is known at this point.
                    var masterProps = new LeSecureConnectorDeviceProperties(
                        ioCapabilities,
                        securityCapabilities,
                        parms.OobDataFlags,
                        ConnectionInfo.OurOtaAddress,
                        parms.Irk,
                        _actualKeySize);
                    var slaveProps = new LeSecureConnectorDeviceProperties(
                        response.IoCapabilities, 
                        response.AuthReq, 
                        response.OobDataFlags, 
                        ConnectionInfo.PeerOtaAddress, 
                        null, 
                        _actualKeySize);

                    bondConnectedDeviceIdentity = await LESecurePairing_Phase2Async(
                        masterProps, 
                        slaveProps, 
                        parms,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Only our side carries AfterRequestBeforeConfirmEvent, which
                    // LELegacyPairing_Phase2Async uses to pause before the confirm exchange.
                    var masterProps = new LegacyPairingProperties(
                        ioCapabilities,
                        securityCapabilities,
                        parms.OobDataFlags,
                        ConnectionInfo.OurOtaAddress,
                        parms.Irk,
                        parms.AfterRequestBeforeConfirmEvent);
                    var slaveProps = new LegacyPairingProperties(
                        response.IoCapabilities,
                        response.AuthReq,
                        response.OobDataFlags,
                        ConnectionInfo.PeerOtaAddress,
                        null,
                        null);

                    bondConnectedDeviceIdentity = await LELegacyPairing_Phase2Async(
                        masterProps,
                        slaveProps,
                        parms,
                        cancellationToken).ConfigureAwait(false);
                }

                // Reached only when phase 2 returned without throwing; the throttle reset below
                // depends on that.
                ControllerLogDebug("PHASE 2 - Pairing done");

                // Pairing succeeded, we'll remove outstanding retry candidates
                _throttleMonitor.Reset(throttlingId);

                // Keys we send are what we offered AND what the peer accepted. Example: we offer
                // SendEncKey | SendIdKey and the peer answers SendIdKey, so only the ID key is
                // sent. Keys we receive come straight from the peer's responder field, already
                // checked against our request.
                var agreedKeyFormats = response.InitiatorKeyFormats & initiatorKeyFormats;

                // firstTime true makes RestoreBondAsync build a fresh identity from the received
                // keys. It returns null for legacy pairing when no LTK and Rand were obtained.
                var returnedIdentity = await RestoreBondAsync(
                    bondConnectedDeviceIdentity,
                    agreedKeyFormats,
                    response.ResponderKeyFormats,
                    parms.LocalAddress,
                    firstTime: true,
                    doStartEncryption: parms.DoStartEncryption,
                    ptsTestMode: parms.InTestMode,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                ControllerLogDebug("PHASE 3 - Key exchange and start encryption done");

                // Capabilities is set even when the identity is null; only the connection state
                // differs between the two outcomes.
                Capabilities = securityCapabilities;
                // A null identity returns the connection to its earlier state instead of Bonded.
                SetConnectionState(returnedIdentity == null ? oldState : ConnectionState.Bonded);
                ConnectedDeviceIdentity = returnedIdentity;
                return returnedIdentity;
            }
            catch (Exception ex)
            {
                // Failure before or after phase 2 leaves the connection in its pre-bonding state;
                // the throttle entry is only reset on the success path above.
                SetConnectionState(oldState);
                Capabilities = NibelungSecurityCapabilities.None;
                // Capture and Throw rethrow the original exception with its stack trace intact;
                // the throw after it is never reached and only lets the block end in a throw
                // statement.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        /// <summary>
        /// Runs Secure Connections phase 2. Order: exchange public keys, compute the DH key, choose
        /// the key generation method, fetch the peer's confirm first in just-works-like cases,
        /// authenticate through LeSecureConnector, then generate the LTK. Exceptions other than
        /// SmpException are answered with Pairing Failed (UnspecifiedReason). Subscriptions made
        /// here are removed in finally whatever the outcome.
        /// </summary>
        private async Task<ConnectedDeviceIdentity> LESecurePairing_Phase2Async(
            LeSecureConnectorDeviceProperties masterProps,
            LeSecureConnectorDeviceProperties slaveProps,
            PerformBondingParms bondingParams,
            CancellationToken cancellationToken)
        {
            ControllerLogDebug("PHASE 2 - Initiating LE Secure Pairing");

            ILeSecureConnector secureConnector = null;

            byte[] slaveJustworksConfirmValue = null;
            // RunContinuationsAsynchronously keeps SetResult in the PDU handler from running the
            // rest of this method inline on the handler's call.
            var slaveJustWorksConfirmValueReceived = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

            var pairingVerificationMethod = PairingVerificationMethod.None;
            var keyGenerationMethod = KeyGenerationMethod.JustWorks;

            // Filled by the error listener below and checked twice: after authentication and again
            // after LTK generation.
            SmpErrorResponseException receivedNumericComparisonException = null;
            // Set by the listener so that the test-mode wait can end as soon as a failure arrives.
            var numericComparisonFailureThrottle = new ManualResetEventSlim();

            // Reacts only to NumericComparisonFailed; other SMP errors reported through this event
            // are ignored by this listener.
            AsyncEventHandler<SmpErrorResponseException> numericComparisonFailureHandler = async (sender, exception, eventCancellationToken) =>
            {
                if (exception.ErrorCode == SmpErrorCode.NumericComparisonFailed)
                {
                    ControllerLogWarn("Received numeric comparison failure from peripheral.");
                    receivedNumericComparisonException = exception;
                    numericComparisonFailureThrottle.Set();
                }
            };

            // The listener is attached only when the security manager also implements
            // ISmpErrorMessageHandler; otherwise receivedNumericComparisonException stays null and
            // both checks below pass.
            var smpErrorMessageRouter = _smpManager as ISmpErrorMessageHandler;
            if (smpErrorMessageRouter != null)
            {
                smpErrorMessageRouter.SmpErrorReceived += numericComparisonFailureHandler;
            }

            LongTermKey ltk;

            try
            {
                // The connector is created inside the try so that a failing constructor leaves
                // secureConnector null, which the finally block tolerates.
                secureConnector = new LeSecureConnector(_smpManager, 
                    ConnectionInfo.ConnectionHandle, 
                    bondingParams.PairingAgent,
                    bondingParams.UseDebugMode);

                // Completes the confirm-value task when PairingConfirmHandlerAsync sees a confirm
                // with no pending request. It is subscribed before the public key exchange, so a
                // confirm sent right after that exchange already finds a handler.
                AsyncEventHandler<byte[]> confirmValueReceived = async (sender, confirmValue, eventCancellationToken) =>
                {
                    slaveJustWorksConfirmValueReceived.SetResult(confirmValue);
                };
                _onConfirmValueReceived += confirmValueReceived;

                byte[] slavePublicKey;

                try
                {
                    // Our public key goes out and the peer's comes back in our byte order; the
                    // reordering happens inside SendPairingPublicKeyRequestAsync.
                    slavePublicKey = await SendPairingPublicKeyRequestAsync(
                        secureConnector.GetPublicKey().ToArray(),
                        cancellationToken).ConfigureAwait(false);
                }
                catch (SmpErrorResponseException ex)
                {
                    // An error PDU from the peer is rethrown without sending Pairing Failed back.
                    ControllerLogError(ex, "Slave failed when sending public key. Error code:{0}", ex.ErrorCode);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
                catch(L2CapWaitTimeoutException timeoutException)
                {
                    // A missing public key reply is answered with Pairing Failed
                    // (UnspecifiedReason) before the timeout is rethrown.
                    ControllerLogError(timeoutException, "Timeout waiting for slave public key");
                    await SendPairingFailedAsync(SmpErrorCode.UnspecifiedReason, cancellationToken).ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(timeoutException).Throw();
                    throw;
                }
                catch (SmpException ex)
                {
                    // The length check in SendPairingPublicKeyRequestAsync throws SmpException,
                    // which lands here and is answered with InvalidParameters.
                    ControllerLogError(ex, "Bad public key length received from the the slave");
                    await SendPairingFailedAsync(SmpErrorCode.InvalidParameters, cancellationToken).ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }


                byte[] DHKey;

                try
                {
                    // A peer key that fails validation surfaces as ArgumentException. It is not an
                    // SmpException, so after this rethrow the outer general catch sends Pairing
                    // Failed (UnspecifiedReason).
                    DHKey = secureConnector.ComputeDiffieHellmanKey(slavePublicKey);
                }
                catch (ArgumentException ex)
                {
                    ControllerLogError(ex, "The slave public key failed to validate.");
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }

                // The verification method follows from the key generation method through
                // MapToPairingVerificationMethod; for example JustWorks and PasskeyConfirm both
                // give Bonded.
                keyGenerationMethod = LeSecureConnector.CalculateKeyGenerationMethod(masterProps, slaveProps);
                pairingVerificationMethod = MapToPairingVerificationMethod(keyGenerationMethod);

                // Bonded comes from either JustWorks or PasskeyConfirm, so both wait for the
                // unsolicited peer confirm. Any other method leaves slaveJustworksConfirmValue
                // null when it is passed on.
                if (pairingVerificationMethod == PairingVerificationMethod.Bonded)
                {
                    // for just-works we need to get the slave confirm value first, according to BT V4.2 Vol3 Part H section 2.3.5.6.5
                    try
                    {
                        slaveJustworksConfirmValue = await slaveJustWorksConfirmValueReceived.Task.TimeoutAfter(MaxWaitForSlaveJustWorksConfirmValue).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        ControllerLogError("Timeout waiting for the slave confirmation value.");
                        await SendPairingFailedAsync(SmpErrorCode.UnspecifiedReason, cancellationToken).ConfigureAwait(false);
                        // LogThrowSmpError always throws, so authentication below is not attempted
                        // after a timeout.
                        LogThrowSmpError("Timeout waiting for the slave confirmation value.");
                    }
                }

                // Fails by throwing when the chosen method's checks do not pass; the outer catches
                // then decide whether Pairing Failed is sent.
                await secureConnector.AuthenticateLeSecureConnectionAsync(
                    masterProps,
                    slaveProps,
                    slavePublicKey,
                    slaveJustworksConfirmValue,
                    cancellationToken).ConfigureAwait(false);

                ControllerLogDebug(
                    "Authentication PHASE 1 ({0}) succeeded.",
                    keyGenerationMethod);

                // wait for any numeric comparison failures by the slave when
                // in test mode. This is due to PTS TCs SEC_AUT-CON/JW/«BV-01-C and SEC_AUT-CON/NC/«BV-01-C
                // expecting us to receive a Numeric Comparison Failed error in phase 1
                if (bondingParams.InTestMode)
                {
                    ControllerLogDebug("Waiting for Numeric Comparison failures in test mode.");
                    // Runs in test mode only; outside it, only a failure that has already arrived
                    // is caught by the check below.
                    numericComparisonFailureThrottle.SafeWait(WaitForNumericComparisonWhenTestingPeriod);
                }

                if (receivedNumericComparisonException != null)
                {
                    ControllerLogError("Received Numeric Comparison error from the peripheral.");
                    // The captured error from the peer is thrown as it was received.
                    throw receivedNumericComparisonException;
                }

                // Uses the DH key computed above together with both property sets; the result is
                // reversed before it is stored in the identity.
                ltk = await secureConnector.GenerateLongTermKeyAsync(
                    masterProps,
                    slaveProps,
                    DHKey,
                    cancellationToken).ConfigureAwait(false);

                ControllerLogDebug("Authentication PHASE 2 (long term key generation) succeed.");

                // it may happen that we first generate the long term key and then the peer device notifie us of a failed
                // numeric comparison check.
                if (receivedNumericComparisonException != null)
                {
                    ControllerLogError("Received Numeric Comparison error from the peripheral, even though DHKey Check succeeded!");
                    throw receivedNumericComparisonException;
                }
            }
            catch (SmpException ex)
            {
                // SmpException passes through with no further Pairing Failed, since the specific
                // paths above already sent one where they needed to.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            catch(Exception ex)
            {
                ControllerLogError(ex, "Failed to create long term key.");
                // Any other failure is answered with Pairing Failed (UnspecifiedReason) before it
                // is rethrown.
                await SendPairingFailedAsync(SmpErrorCode.UnspecifiedReason, cancellationToken).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            finally
            {
                if (smpErrorMessageRouter != null)
                {
                    smpErrorMessageRouter.SmpErrorReceived -= numericComparisonFailureHandler;
                }
                numericComparisonFailureThrottle.Dispose();

                // Setting the field to null drops every subscriber, not only the one added above,
                // so a later unsolicited Pairing Confirm finds no handler.
                _onConfirmValueReceived = null;
                secureConnector?.Dispose();
            }

            // The identity holds the connector's LTK in reversed byte order, EDIV zero and an
            // eight-byte zero Rand. Authenticated is true for every method but JustWorks, and
            // BondingUsed follows our own requested Bonding flag.
            return new ConnectedDeviceIdentity(
                ConnectionInfo.PeerAddress,
                0,
                masterProps.Irk,
                ltk.LTK.Reverse().ToArray(),
                new byte[8], // rand is always zeros for LE Secure Connections
                null, // CSRK is not selected just yet (might never will)
                firstTime: true,
                PairingType.SecureConnections,
                pairingVerificationMethod, // just-works or numeric comparison
                keyGenerationMethod != KeyGenerationMethod.JustWorks, // just-works is the only insecure flow, thus authenticated
                masterProps.NibelungSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.Bonding));
        }

        /// <summary>
        /// The 64-byte key is handled as two 32-byte halves (X then Y) and each half is reversed on
        /// its own, both for the key we send and for the reply. A reply of any other length throws
        /// SmpException.
        /// </summary>
        private async Task<byte[]> SendPairingPublicKeyRequestAsync(byte[] publicKeyBytes, CancellationToken cancellationToken)
        {
            var valueToSend = publicKeyBytes.Take(32).Reverse().Concat(publicKeyBytes.Skip(32).Reverse()).ToArray();
            var response = await _smpManager.SendCommandAsync<GenericDataResponse>(ConnectionInfo.ConnectionHandle, SmpOpcode.PairingPublicKey, valueToSend, SmpOpcode.PairingPublicKey, cancellationToken).ConfigureAwait(false);
            if (response.Value.Length != 64)
            {
                LogThrowSmpError("Invalid Public Key received");
            }
            return response.Value.Take(32).Reverse().Concat(response.Value.Skip(32).Reverse()).ToArray();
        }

        /// <summary>
        /// Picks the legacy method. OOB wins when both sides set OobAuthPresent; JustWorks is used
        /// when neither side asks for MITM; otherwise the I/O table decides, so one side asking for
        /// MITM is enough. Example: slave KeyboardOnly (value 2) and master DisplayOnly (value 0)
        /// give row 2, column 0, which is PasskeyDisplay.
        /// </summary>
        public static KeyGenerationMethod LegacyCalculateKeyGenerationMethod(
            LegacyPairingProperties masterProps,
            LegacyPairingProperties slaveProps)
        {
            // OOB has the highest priority
            if (masterProps.OobDataFlags.HasFlag(OobDataFlags.OobAuthPresent) && slaveProps.OobDataFlags.HasFlag(OobDataFlags.OobAuthPresent))
            {
                return KeyGenerationMethod.LegacyOutOfBand;
            }

            // if neither device requests MITM protection then use just-works
            if (!masterProps.ElnedorSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.Mitm) && !slaveProps.ElnedorSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.Mitm))
            {
                return KeyGenerationMethod.JustWorks;
            }

            // Rows are indexed by the slave's I/O capability and columns by ours.
            // VerifyPairingResponseAsync has already rejected slave values at or beyond the row
            // count. Row 3 (slave NoInputNoOutput) yields JustWorks for any master.
            return MasterToSlaveIoLegacyMap[(int)slaveProps.IoCapabilities, (int)masterProps.IoCapabilities];
        }

        /// <summary>
        /// Runs legacy phase 2. Order: optional caller pause, TK from a passkey or left zero,
        /// confirm exchange, random exchange, check of the peer's confirm, then STK derivation. The
        /// STK is returned in the identity's LTK slot.
        /// </summary>
        private async Task<ConnectedDeviceIdentity> LELegacyPairing_Phase2Async(
            LegacyPairingProperties masterProps,
            LegacyPairingProperties slaveProps,
            PerformBondingParms bondingParams,
            CancellationToken cancellationToken)
        {
            ControllerLogDebug("PHASE 2 - Initiating LE Legacy Pairing");

            // If we got an event for this one, we go do that event and wait for it to complete
            // This is used so we don't get a race condition while transfering a bonded device from one
            // device to another, or android, or something like that
            HandleAfterRequestBeforeConfirmEvent(masterProps);

            // Get the security properties of both devices:
            //     -  Determine Key generation method
            var tk = new byte[16];
            // tk stays sixteen zero bytes unless one of the two passkey branches below writes into
            // it.
            var keyGenerationMethod = LegacyCalculateKeyGenerationMethod(masterProps, slaveProps);

            if (keyGenerationMethod == KeyGenerationMethod.PasskeyEntry)
            {
                var passkeyEntryEventArgs = new PasskeyEntryEventArgs();
                var pairingKey = await bondingParams.PairingAgent.InvokePasskeyEntryEventAsync(passkeyEntryEventArgs, cancellationToken).ConfigureAwait(false);
                // The passkey's BitConverter bytes land at the start of tk in the machine's byte
                // order, and the remaining bytes of the sixteen stay zero.
                BitConverter.GetBytes(pairingKey).CopyTo(tk, 0);
            }
            else if (keyGenerationMethod == KeyGenerationMethod.PasskeyDisplay)
            {
                var passkeyDisplayEventArgs = new PasskeyDisplayEventArgs();
                var pairingKey = await bondingParams.PairingAgent.InvokePasskeyDisplayEventAsync(passkeyDisplayEventArgs, cancellationToken).ConfigureAwait(false);
                // Same packing as the entry branch; only the agent callback that supplies the
                // passkey differs.
                BitConverter.GetBytes(pairingKey).CopyTo(tk, 0);
            }

            //     -  Determine authentication verification method
            var pairingVerificationMethod = MapToPairingVerificationMethod(keyGenerationMethod);
            // The verification method only labels the identity; the confirm and random exchange
            // below is the same for every legacy method.
            ControllerLogDebug("PairingVerification: {0}", pairingVerificationMethod);

            //     - Phase 2 Step 1: Generate random until checked
            var mrand = CryptoToolbox.GetRandomNumber(16);

            // Our confirm, C1 over tk and mrand, goes out and the peer's sixteen-byte confirm is
            // received before our random is revealed.
            var sconfirm = await SendPairingConfirmAsync(tk, mrand, cancellationToken).ConfigureAwait(false);

            //     - Phase 2 Step 2: Send/receive randoms
            var srand = await SendPairingRandomAsync(mrand, cancellationToken).ConfigureAwait(false);

            // The peer's confirm is recomputed from its random; a mismatch sends
            // ConfirmValueFailed and throws.
            if (!VerifySConfirm(srand, sconfirm, tk))
            {
                await SendPairingFailedAsync(SmpErrorCode.ConfirmValueFailed, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("sconfirm does not match computed value"); 
            }

            var stk = ComputeLegacyStk(srand, tk, mrand);

            return ConstructLegacyDeviceIdentity(masterProps, stk, pairingVerificationMethod, keyGenerationMethod);
        }

        /// <summary>
        /// S1 combines tk with both randoms, peer random first. The result is then passed with
        /// _actualKeySize to MaskStkWithKeySize, the same call used on received LTKs.
        /// </summary>
        private byte[] ComputeLegacyStk(byte[] srand, byte[] tk, byte[] mrand)
        {
            var stkFull = CryptoToolbox.S1(tk, srand, mrand);
            var stk = CryptoToolbox.MaskStkWithKeySize(stkFull, _actualKeySize);
            ControllerLogDebug("STK computed (key size: {0})", _actualKeySize);
            return stk;
        }

        /// <summary>
        /// The legacy identity holds the STK in the LTK slot, EDIV zero, a zero Rand and no CSRK.
        /// Authenticated is true unless JustWorks was used, and BondingUsed follows the Bonding
        /// flag in the given properties.
        /// </summary>
        private ConnectedDeviceIdentity ConstructLegacyDeviceIdentity(
            LegacyPairingProperties properties,
            byte[] stk,
            PairingVerificationMethod pairingVerificationMethod,
            KeyGenerationMethod keyGenerationMethod)
        {
            return new ConnectedDeviceIdentity(
                ConnectionInfo.PeerAddress,
                0,
                properties.Irk,
                stk,
                new byte[8],
                null,
                firstTime: true,
                PairingType.Legacy,
                pairingVerificationMethod,
                keyGenerationMethod != KeyGenerationMethod.JustWorks,
                properties.ElnedorSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.Bonding));
        }

        /// <summary>
        /// A caller-supplied, still-open wait handle is set to announce that request and response
        /// are done; this method then waits on the same handle until the caller signals it again,
        /// and phase 2 resumes.
        /// </summary>
        private void HandleAfterRequestBeforeConfirmEvent(LegacyPairingProperties properties)
        {
            var afterRequestBeforeConfirmEvent = properties.AfterRequestBeforeConfirmEvent;
            // A null handle yields null rather than false, so both a missing and a closed handle
            // skip the pause.
            if (afterRequestBeforeConfirmEvent?.SafeWaitHandle.IsClosed == false)
            {
                ControllerLogDebug("Signalling AfterRequestBeforeConfirmEvent");

                afterRequestBeforeConfirmEvent.SafeSet();

                ControllerLogDebug("Now waiting for user to signal AfterRequestBeforeConfirmEvent");

                afterRequestBeforeConfirmEvent.SafeWaitOne();
                ControllerLogDebug("AfterRequestBeforeConfirmEvent signal received");
            }
        }

        /// <summary>
        /// Starts encryption with an identity and runs key distribution, both after first pairing
        /// (firstTime true) and on reconnects. It arms the key countdown, starts encryption under
        /// the bonding lock, waits for the peer's keys, sends ours, then builds or returns the
        /// identity. The countdown is disposed in finally whether or not this succeeds.
        /// </summary>
        public async Task<ConnectedDeviceIdentity> RestoreBondAsync(
            ConnectedDeviceIdentity selfCdi,
            LeKeyDistributionFormats keysToSend,
            LeKeyDistributionFormats keysToReceive,
            Address localAddress,
            bool firstTime,
            bool doStartEncryption,
            bool ptsTestMode,
            CancellationToken cancellationToken)
        {
            if (selfCdi == null)
                throw new ArgumentNullException(nameof(selfCdi));
            if (localAddress == null)
                throw new ArgumentNullException(nameof(localAddress));
            // The LTK is passed to the start-encryption command, so an identity without one is
            // refused up front.
            if(!selfCdi.HasLtk)
                throw new InvalidOperationException("Bonding requires an LTK");

            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                // The log label is "self" for first-time bonding and "di" otherwise; key material
                // is logged only as present or absent.
                var type = firstTime ? "self" : "di";
                LogApiCall(
                    "RestoreBondAsync() - {0}:\r\n" +
                    "\t  Address        : {1}\r\n" +
                    "\t  IRK            : {2}\r\n" +
                    "\t  LTK            : {3}\r\n" +
                    "\t  EDIV           : 0x{4:X}\r\n" +
                    "\t  Rand           : {5}\r\n" +
                    "\t  CSRK           : {6}\r\n" +
                    "\tKeys-To-Send     : {7}\r\n" +
                    "\tKeys-To-Receive  : {8}\r\n" +
                    "\tlocalAddress      : {9}\r\n" +
                    "\tfirstTime        : {10}\r\n" +
                    "\tdoStartEncryption: {11}",
                    type, //  0
                    selfCdi.Address, //  1
                    selfCdi.HasIrk ? "<hidden>" : "<n/a>", //  2
                    selfCdi.HasLtk ? "<hidden>" : "<n/a>", //  3
                    selfCdi.Ediv, //  4
                    selfCdi.HasRand ? selfCdi.Rand.ToHexString() : "<n/a>", //  5
                    selfCdi.HasCsrk ? "<hidden>" : "<n/a>", //  6
                    keysToSend, //  7
                    keysToReceive, //  8
                    localAddress, //  9
                    firstTime, // 10
                    doStartEncryption); // 11
            }

            // Each key handler signals once, so this count has to match the number of key PDUs the
            // peer will send for these formats and this pairing method.
            var numberOfKeyPhaseEventsExpected = SmpHelpers.ComputeNumberOfKeyPhaseEventsExpected(keysToReceive, selfCdi.PairingMethod);

            // With nothing to receive no countdown is created, and the handlers' null-conditional
            // Signal then does nothing.
            if(keysToReceive != LeKeyDistributionFormats.None)
                _waitForKeysEvent = new AsyncCountdownEvent(numberOfKeyPhaseEventsExpected);


            try
            {
                StartEncryptionResult startEncryptionResult = null;
                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("StartEncryption:");
                    ControllerLogDebug("  Rand: {0}", selfCdi.HasRand ? selfCdi.Rand.ToArray().ToHexString(false) : "<n/a>");
                    ControllerLogDebug("  EDIV: {0:X}", selfCdi.Ediv);
                    ControllerLogDebug("  LTK : {0}", selfCdi.HasLtk ? "<hidden>" : "<n/a>");
                }

                if (doStartEncryption)
                {
                    try
                    {
                        // The wait is bounded by MaxWaitGetBondingLockTime and the token; a false
                        // result leaves startEncryptionResult null, which the check below reports
                        // as a lock timeout.
                        var bondingLock = _smpManager.GetBondingLock();
                        if (await bondingLock.SafeWaitAsync(MaxWaitGetBondingLockTime, cancellationToken).ConfigureAwait(false))
                        {
                            // The flag makes peer Security Requests be ignored while the command
                            // is in flight; finally clears it and releases the lock even when the
                            // HCI call throws.
                            _encryptionInProgress = true;
                            try
                            {
                                // An identity without a Rand is encrypted with eight zero bytes in
                                // its place.
                                startEncryptionResult = await _hciController.LeStartEncryptionWaitForResponseAsync(
                                    selfCdi.HasRand ? selfCdi.Rand.ToArray() : new byte[8],
                                    selfCdi.Ediv,
                                    selfCdi.Ltk.ToArray(),
                                    cancellationToken).ConfigureAwait(false);
                                if (!startEncryptionResult.IsSuccess)
                                {
                                    ControllerLogWarn("LeStartEncryptionWaitForResponse error: {0}", startEncryptionResult.HciStatusMessage);
                                }
                            }
                            finally
                            {
                                _encryptionInProgress = false;
                                bondingLock.Release();
                            }
                        }

                        // Here a null result can only mean the lock was not acquired in time,
                        // since a successful wait either assigns the result or throws.
                        if (startEncryptionResult == null)
                        {
                            ControllerLogError("Timeout waiting for bonding lock");
                            throw new SmpException("Timeout waiting for bonding lock (timeout: {0})", MaxWaitGetBondingLockTime);
                        }
                        ControllerLogDebug("Start encryption: {0}", startEncryptionResult);

                        if (!startEncryptionResult.IsSuccess)
                        {
                            ControllerLogError("Error bonding with device. StartEncryption failed ({0})", startEncryptionResult.StatusMessage);

                            // The code treats HCI status 0xFF as a disconnect and throws
                            // SmpDisconnectException; any other failure becomes an
                            // SmpDeviceException that carries the HCI status as the error code.
                            if (startEncryptionResult.HciStatusCode == 0xFF)
                            {
                                throw new SmpDisconnectException("Disconnected during pairing procedure");
                            }

                            throw new SmpDeviceException((HciErrorCode)startEncryptionResult.HciStatusCode, "Error bonding with device. StartEncryption failed ({0})", startEncryptionResult.StatusMessage);
                        }

                        // Keys are awaited only after encryption succeeds. The countdown was armed
                        // beforehand, so key PDUs that arrive before this await are already
                        // counted.
                        if (numberOfKeyPhaseEventsExpected > 0)
                        {
                            ControllerLogDebug("Now waiting for: {0}", keysToReceive);

                            if (!await _waitForKeysEvent.WaitAsync(MaxWaitForKeysTime, cancellationToken).ConfigureAwait(false))
                            {
                                ControllerLogError("Timeout waiting for Transport Specific Key Distribution phase to finish");
                                throw new SmpException("Timeout waiting for Transport Specific Key Distribution phase to finish (timeout: {0})", MaxWaitForKeysTime);
                            }
                        }

                        // We send our Enc key only for legacy pairing and only when the identity
                        // has an IRK; a Secure Connections identity never sends one here.
                        if (keysToSend.HasFlag(LeKeyDistributionFormats.SendEncKey) && selfCdi.HasIrk && selfCdi.PairingMethod == PairingType.Legacy)
                        {
                            // the encryption key is included in a pair with the master ID because the host device is
                            // responsible for distributing the L TK to both the master and the slave
                            ControllerLogDebug("Sending Enc key");
                            await SendKeysAsync(LeKeyDistributionFormats.SendEncKey, selfCdi, localAddress, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            ControllerLogDebug("No Enc key send. KeysToSend: {0}, HasIrk: {1}", keysToSend, selfCdi.HasIrk);
                        }

                        // Sends the IRK together with our local address; skipped when the identity
                        // has no IRK, even if the ID key was agreed.
                        if (keysToSend.HasFlag(LeKeyDistributionFormats.SendIdKey) && selfCdi.HasIrk)
                        {
                            ControllerLogDebug("Sending ID key");
                            await SendKeysAsync(LeKeyDistributionFormats.SendIdKey, selfCdi, localAddress, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            ControllerLogDebug("No Id key send. KeysToSend: {0}, HasIrk: {1}", keysToSend, selfCdi.HasIrk);
                        }

                        // Set only after keys have been exchanged; any earlier exception marks the
                        // link unbonded and leaves IsEncrypted as it was.
                        IsEncrypted = true;
                    }
                    catch (Exception)
                    {
                        IsBonded = false;
                        throw;
                    }
                }
                else
                {
                    ControllerLogDebug("Enable Encryption skipped as requested by CPD user");
                    // With encryption skipped, the identity's keys are copied into the fields the
                    // key handlers would otherwise fill, so the identity built below has an LTK
                    // and Rand.
                    _ediv = selfCdi.Ediv;
                    _rand = selfCdi.Rand.ToArray();
                    _irk = selfCdi.Irk.ToArray();
                    _ltk = selfCdi.Ltk.ToArray();
                }

                ConnectedDeviceIdentity connectedDeviceIdentity;

                // First-time bonding builds a new identity from the received fields. Secure
                // Connections keeps the LTK from selfCdi and uses a zero Rand; legacy uses the
                // received _ltk and _rand. The address comes from GetIdentityAddress, and the new
                // identity is created with firstTime false.
                if (firstTime)
                {
                    // initial bonding, construct a new connected device identity if you have the min amount of keys needed
                    if (HasNeededKeysForCreatingIdentity(selfCdi.PairingMethod))
                    {
                        connectedDeviceIdentity = new ConnectedDeviceIdentity(
                            GetIdentityAddress(),
                            _ediv,
                            _irk,
                            selfCdi.PairingMethod == PairingType.SecureConnections ? selfCdi.Ltk : _ltk,
                            selfCdi.PairingMethod == PairingType.SecureConnections ? new byte[8] /* Rand - Sec-Con doesn't come with a rand value! There's a PTS test case for that. */ : _rand,
                            _csrk,
                            firstTime: false,
                            selfCdi.PairingMethod,
                            selfCdi.PairingVerificationMethod,
                            selfCdi.Authenticated,
                            selfCdi.BondingUsed);
                        IsBonded = true;
                    }
                    else
                    {
                        connectedDeviceIdentity = null;
                        // Without the keys a legacy identity needs, null is returned and
                        // PerformBondingAsync falls back to the earlier connection state.
                        IsBonded = false;
                    }
                }
                else
                {
                    // reconnect, use the connected device repository values
                    connectedDeviceIdentity = selfCdi;
                    // On reconnect the given identity is returned unchanged; keys received during
                    // this call only stay in the fields.
                    IsBonded = true;
                }

                return connectedDeviceIdentity;
            }
            finally
            {
                // Dropping the countdown here means key PDUs arriving after this method returns
                // signal nothing.
                DisposeKeysCountDownEvent();
            }
        }

        /// <summary>
        /// Re-runs start encryption with a stored identity. On a link not yet encrypted it arms and
        /// awaits the key countdown, then sends our ID key. The returned identity takes EDIV, IRK,
        /// LTK and Rand from the fields, not from the argument.
        /// </summary>
        public async Task<ConnectedDeviceIdentity> RefreshEncryptionAsync(ConnectedDeviceIdentity cdi, Address localAddress, CancellationToken cancellationToken)
        {
            if (cdi == null)
                throw new ArgumentNullException(nameof(cdi));
            if (localAddress == null)
                throw new ArgumentNullException(nameof(localAddress));

            // Unlike RestoreBondAsync, no zero Rand is substituted here; a missing Rand is
            // refused.
            if (!cdi.HasRand)
                throw new InvalidOperationException("Encryption requires a Rand value");

            if (!cdi.HasLtk)
                throw new InvalidOperationException("Encryption requires an LTK");


            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                LogApiCall(
                    "RefreshEncryption():\r\n" +
                    "Local Address : {0}\r\n" +
                    "DeviceIdentity:\r\n" +
                    "\t  Address   : {1}\r\n" +
                    "\t  IRK       : {2}\r\n" +
                    "\t  LTK (STK) : {3}\r\n" +
                    "\t  EDIV      : 0x{4:X}\r\n" +
                    "\t  Rand      : {5}\r\n" +
                    "\t  CSRK      : {6}",
                    localAddress,
                    cdi.Address,
                    cdi.HasIrk ? "<hidden>" : "<n/a>",
                    cdi.HasLtk ? "<hidden>" : "<n/a>",
                    cdi.Ediv,
                    cdi.HasRand ? cdi.Rand.ToHexString() : "<n/a>",
                    cdi.HasCsrk ? "<hidden>" : "<n/a>");
            }

            try
            {
                // On first encryption of the link we expect the Enc key, plus the ID key when the
                // identity has an IRK. An already encrypted link creates no countdown and waits
                // for no keys.
                if (!IsEncrypted)
                {
                    var numberOfKeyPhaseEventsExpected = SmpHelpers.ComputeNumberOfKeyPhaseEventsExpected(
                        (cdi.HasIrk ? LeKeyDistributionFormats.SendIdKey : LeKeyDistributionFormats.None) | LeKeyDistributionFormats.SendEncKey, cdi.PairingMethod);

                    _waitForKeysEvent = new AsyncCountdownEvent(numberOfKeyPhaseEventsExpected);
                }

                var startEncryptionResult = await _hciController.LeStartEncryptionWaitForResponseAsync(
                    cdi.Rand.ToArray(),
                    cdi.Ediv,
                    cdi.Ltk.ToArray(),
                    cancellationToken).ConfigureAwait(false);

                // A failed start here throws SmpException directly, without the disconnect and
                // device-error mapping RestoreBondAsync uses.
                if (!startEncryptionResult.IsSuccess)
                {
                    ControllerLogWarn("LeStartEncryptionWaitForResponse error: {0}", startEncryptionResult.HciStatusMessage);
                    throw new SmpException("Unable to refresh encryption: {0}", startEncryptionResult.HciStatusMessage);
                }

                if (!IsEncrypted)
                {
                    if (!await _waitForKeysEvent.WaitAsync(MaxWaitForKeysTime, cancellationToken).ConfigureAwait(false))
                    {
                        ControllerLogError("Timeout waiting for Transport Specific Key Distribution phase to finish");
                        throw new SmpException("Timeout waiting for Transport Specific Key Distribution phase to finish (timeout: {0})", MaxWaitForKeysTime);
                    }
                }

                // rebuild the cdi with the new values
                cdi = new ConnectedDeviceIdentity(cdi.Address, _ediv, _irk, _ltk, _rand, cdi.Csrk, false, cdi.PairingMethod, cdi.PairingVerificationMethod, cdi.Authenticated, cdi.BondingUsed);
            }
            finally
            {
                DisposeKeysCountDownEvent();
            }

            // The ID key goes out after the countdown is disposed, only on first encryption and
            // only when the identity has an IRK.
            if (!IsEncrypted && cdi.HasIrk)
            {
                await SendKeysAsync(LeKeyDistributionFormats.SendIdKey, cdi, localAddress, cancellationToken).ConfigureAwait(false);
            }

            IsEncrypted = true;
            return cdi;
        }

        /// <summary>
        /// The Pairing Failed payload is a single reason byte, and no reply is awaited.
        /// </summary>
        public async Task SendPairingFailedAsync(SmpErrorCode errorCode, CancellationToken cancellationToken)
        {
            // Send SMP_Pairing_Failed:
            var deviceResponse = new[]
            {
                // Reason
                (byte) errorCode
            };
            await _smpManager.SendCommandNoResponseAsync(ConnectionInfo.ConnectionHandle, SmpOpcode.PairingFailed, deviceResponse, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing handler is only logged; the possibly null handler is still passed on to
        /// EventHelpers.InvokeUserEventAsync.
        /// </summary>
        public async Task InvokeSmpErrorEventAsync(SmpErrorEventArgs args, CancellationToken cancellationToken)
        {
            var handler = OnSmpError;
            if (handler == null)
            {
                ControllerLogDebug("No SMP Error Event Handler");
            }

            await EventHelpers.InvokeUserEventAsync(this, nameof(OnSmpError), handler, args, InvokeMethodAsync.Default, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the address to use in the ConnectedDeviceIdentity
        /// </summary>
        private Address GetIdentityAddress()
        {
            // The peer's identity address, from IdentityAddressInformation, is used only when it
            // passes IsGoodIdentityAddress; otherwise the address from connection setup is used.
            if (IsGoodIdentityAddress(_identityAddress))
            {
                ControllerLogDebug("GetIdentityAddress: Using Identity Address : {0}", _identityAddress);
                return _identityAddress;
            }
            ControllerLogDebug("GetIdentityAddress: Using address from scan/create: {0}", ConnectionInfo.PeerAddress);
            return ConnectionInfo.PeerAddress;
        }

        /// <summary>
        /// Rejects null, a zero address value and any type other than public or static random; for
        /// example a resolvable private address falls back to the connection's peer address.
        /// </summary>
        private static bool IsGoodIdentityAddress(Address address)
        {
            //a good address must not be null
            //it must not be empty
            //it must be of the public or static random address type
            return address != null
                && address.AddressValue != 0x00
                && address.IsPublicOrStaticRandomAddress;
        }

        /// <summary>
        /// Legacy needs both an LTK and a Rand in the fields, from key distribution or copied when
        /// encryption is skipped. Secure Connections passes even without them.
        /// </summary>
        private bool HasNeededKeysForCreatingIdentity(PairingType pairingMethod)
        {
            // Sec-Con doesn't have an EDIV/Rand, thus I'm lenient...
            // It doesn't mean the CDI will be valid though (if we don't have an IRK).
            if (pairingMethod == PairingType.SecureConnections)
                return true;

            return _ltk != null && _rand != null;
        }

        /// <summary>
        /// False when exactly one argument is null; true when both are null or both are set.
        /// </summary>
        private static bool AreBothSetOrBothNull(object a, object b)
        {
            if(a ==null && b != null)
                return false;

            if(b == null && a != null)
                return false;

            return true;
        }

        /// <summary>
        /// Sends our keys for the given formats. Enc sends the LTK and then EDIV/Rand via
        /// EncodeMasterIdentification; ID sends the IRK and then our local address; signing sends
        /// the CSRK. A missing IRK or CSRK throws InvalidOperationException before that group is
        /// sent, though earlier groups may already have gone out.
        /// </summary>
        private async Task SendKeysAsync(LeKeyDistributionFormats initiatorKeyFormats, ConnectedDeviceIdentity cdi, Address localAddress, CancellationToken cancellationToken)
        {
            ControllerLogDebug("SendKeys({0}, {1}, {2})", initiatorKeyFormats, cdi, localAddress);

            /*
             * When devices perform the exchange of keys in the Transport Specific Key Distribution Phase,
             * all the numbered keys shall be sent prior to any commands that are labeled as non-numbered types.
             * Also, the devices shall distribute the non-numbered types in the following order:
             *
             *      1) Encryption Information
             *      2) Master Identification
             *      3) Identity Information
             *      4) Identity Address Information (Core Specification Supplement v3 1.2.)
             *      5) Signing Information
             */
            if (initiatorKeyFormats.HasFlag(LeKeyDistributionFormats.SendEncKey))
            {
                ControllerLogDebug("Sending EncryptionInformation");
                // Send SMP_EncryptionInformation:
                await _smpManager.SendCommandNoResponseAsync(ConnectionInfo.ConnectionHandle, SmpOpcode.EncryptionInformation, cdi.Ltk.ToArray(), cancellationToken).ConfigureAwait(false);

                ControllerLogDebug("Sending MasterIdentification");
                await _smpManager.SendCommandNoResponseAsync(
                    ConnectionInfo.ConnectionHandle,
                    SmpOpcode.MasterIdentification,
                    EncodingHelpers.EncodeMasterIdentification(cdi), cancellationToken).ConfigureAwait(false);
            }

            if (initiatorKeyFormats.HasFlag(LeKeyDistributionFormats.SendIdKey))
            {
                if (!cdi.HasIrk)
                    throw new InvalidOperationException("IRK missing");

                ControllerLogDebug("Sending IdentityInformation");
                // Send SMP_IdentityInformation:
                await _smpManager.SendCommandNoResponseAsync(ConnectionInfo.ConnectionHandle, SmpOpcode.IdentityInformation, cdi.Irk.ToArray(), cancellationToken).ConfigureAwait(false);

                ControllerLogDebug("Sending IdentityAddressInformation : {0}", localAddress);
                // Send SMP_IdentityAddressInformation:
                await _smpManager.SendCommandNoResponseAsync(
                    ConnectionInfo.ConnectionHandle,
                    SmpOpcode.IdentityAddressInformation,
                    EncodingHelpers.EncodeIdentityAddressInformation(localAddress),
                    cancellationToken).ConfigureAwait(false);
            }

            if (initiatorKeyFormats.HasFlag(LeKeyDistributionFormats.SigningKey))
            {
                if(!cdi.HasCsrk)
                    throw new InvalidOperationException("CSRK missing");

                ControllerLogDebug("Sending SigningInformation");
                await _smpManager.SendCommandNoResponseAsync(ConnectionInfo.ConnectionHandle, SmpOpcode.SigningInformation, cdi.Csrk.ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds and sends the six-byte Pairing Request, keeps a copy for C1 and waits for the
        /// PairingResponse PDU, which PairingResponseHandler parses into the returned object.
        /// </summary>
        private async Task<SmpPairingResponseResponse> SendPairingRequestAsync(
            IoCapabilities ioCapabilities,
            OobDataFlags oobDataFlags,
            NibelungSecurityCapabilities authReq,
            int maxEncryptionKeySize,
            LeKeyDistributionFormats initiatorKeyFormats,
            LeKeyDistributionFormats responderKeyFormats,
            CancellationToken cancellationToken)
        {
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                LogApiCall(
                    "SendPairingRequest(): Sending Request:\r\n" +
                    "\tioCapabilities       : {0}\r\n" +
                    "\toobDataFlags         : {1}\r\n" +
                    "\tauthReq              : {2} (0x{3:X2})\r\n" +
                    "\tmaxEncryptionKeySize : {4}\r\n" +
                    "\tinitiatorKeyFormat   : {5}\r\n" +
                    "\tresponderKeyFormat   : {6}\r\n",
                    ioCapabilities,
                    oobDataFlags,
                    authReq,
                    (int)authReq,
                    maxEncryptionKeySize,
                    initiatorKeyFormats,
                    responderKeyFormats);
            }

            // Example: 6 or 17 throws here, before any request byte is built or sent.
            if (maxEncryptionKeySize < 7 || maxEncryptionKeySize > 16)
            {
                throw new ArgumentOutOfRangeException(nameof(maxEncryptionKeySize), "The maximum key size shall be in the range 7 to 16 bytes");
            }

            // Process and store paring features:
            var request = new[]
            {
                (byte) ioCapabilities,
                (byte) oobDataFlags,
                EncodingHelpers.EncodeAuthReq(authReq),
                (byte)maxEncryptionKeySize,
                EncodingHelpers.EncodeKeyDistFormat(initiatorKeyFormats),
                EncodingHelpers.EncodeKeyDistFormat(responderKeyFormats)
            };

            // A separate copy is kept, so the saved request is not the array handed to the send
            // call.
            _lastPairingRequestNoOpCodeSend = request.ToArray();
            SmpPairingResponseResponse response;

            try
            {
                // Set only around the send; finally clears it even when the request throws or
                // times out.
                _waitingForPairingResponse = true;
                response = await _smpManager.SendCommandAsync<SmpPairingResponseResponse>(ConnectionInfo.ConnectionHandle, SmpOpcode.PairingRequest, request, SmpOpcode.PairingResponse, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _waitingForPairingResponse = false;
            }

            ControllerLogDebug(
                "SendPairingRequest(): SUCCESS - Pairing Response:\r\n" +
                "\tioCapabilities       : {0}\r\n" +
                "\toobDataFlags         : {1}\r\n" +
                "\tauthReq              : {2} (0x{3:X2})\r\n" +
                "\tmaxEncryptionKeySize : {4}\r\n" +
                "\tinitiatorKeyFormat   : {5}\r\n" +
                "\tresponderKeyFormat   : {6}\r\n",
                response.IoCapabilities,
                response.OobDataFlags,
                response.AuthReq,
                (int)response.AuthReq,
                response.MaxEncryptionKeySize,
                response.InitiatorKeyFormats,
                response.ResponderKeyFormats);

            return response;
        }

        /// <summary>
        /// Verify the received pairing response
        /// </summary>
        private async Task VerifyPairingResponseAsync(LeKeyDistributionFormats initiatorKeyFormats,
            LeKeyDistributionFormats responderKeyFormats,
            int minKeySize,
            int maxKeySize,
            bool scOnly,
            NibelungSecurityCapabilities requestedElnedorSecurityCapabilities,
            SmpPairingResponseResponse response,
            CancellationToken cancellationToken)
        {
            // DOUBLE CHECK THE AGREED PARAMETERS:

            // Check if the I/O capabilities of the slave are within the defined range
            var slaveIoCapabilitiesValue = (int)response.IoCapabilities;
            // The slave's I/O value must index a row of the legacy table. Example: with five rows,
            // a value of 5 is answered with InvalidParameters.
            if (slaveIoCapabilitiesValue < 0 || slaveIoCapabilitiesValue >= MasterToSlaveIoLegacyMap.GetLength(0))
            {
                await SendPairingFailedAsync(SmpErrorCode.InvalidParameters, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave responded with invalid I/O capabilities (0x{0:X2})", slaveIoCapabilitiesValue);
            }

            // Check if the Secure Connections flag has been set in the response
            if (scOnly && !response.AuthReq.HasFlag(NibelungSecurityCapabilities.SecureConnections))
            {
                await SendPairingFailedAsync(SmpErrorCode.AuthenticationRequirements, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave responed with no Secure Connections flag when Master is in SC Only mode.");
            }

            // See the test SM/MAS/SEM/BI-06-C for why all bits must be tested (e.g as bitmap works).

            // Check if we can save the initiator keys in the key database
            if ((response.InitiatorKeyFormats & ~initiatorKeyFormats) != 0)
            {
                await SendPairingFailedAsync(SmpErrorCode.InvalidParameters, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave asked for keys that were not offered (slave: {0}, CPD: {1})", response.InitiatorKeyFormats, initiatorKeyFormats);
            }

            if ((response.ResponderKeyFormats & ~responderKeyFormats) != 0)
            {
                await SendPairingFailedAsync(SmpErrorCode.InvalidParameters, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave wants to send keys that were not requested (slave: {0}, CPD: {1})", response.ResponderKeyFormats, responderKeyFormats);
            }

            // Check if the encryption key size is within the expected range
            if (response.MaxEncryptionKeySize < minKeySize)
            {
                await SendPairingFailedAsync(SmpErrorCode.EncryptionKeySize, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave does not support required key-size (slave: {0} bytes, required: {1} bytes)", response.MaxEncryptionKeySize, minKeySize);
            }

            if (response.MaxEncryptionKeySize > maxKeySize)
            {
                await SendPairingFailedAsync(SmpErrorCode.EncryptionKeySize, cancellationToken).ConfigureAwait(false);
                LogThrowSmpError("Slave require key size larger than supported (slave: {0} bytes, supported: {1} bytes)", response.MaxEncryptionKeySize, maxKeySize);
            }

            // Only logged; PerformBondingAsync then pairs the legacy way, because it requires the
            // flag on both sides.
            if (response.AuthReq.HasFlag(NibelungSecurityCapabilities.SecureConnections) && !requestedElnedorSecurityCapabilities.HasFlag(NibelungSecurityCapabilities.SecureConnections))
            {
                ControllerLogDebug("Slave responded with LE Secure Pairing capabilities even though we didn't request it. Ignoring it!");
            }
        }

        /// <summary>
        /// Saves the full packet, opcode included, for C1, then parses the payload after the opcode
        /// and completes the waiting request.
        /// </summary>
        private Task PairingResponseHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            _lastPairingResponseReceived = packet.ToArray();
            var response = new SmpPairingResponseResponse(packet.Skip(1));
            wfr.SignalCompleted(response);
            return Task.CompletedTask;
        }

        private async Task<byte[]> SendPairingConfirmAsync(byte[] tk, byte[] mrand, CancellationToken cancellationToken)
        {

            // A confirm can only be computed after a request was sent and its response stored, and
            // with a TK.
            if (_lastPairingRequestNoOpCodeSend == null || _lastPairingResponseReceived == null || tk == null)
            {
                throw new InvalidOperationException("Must call SendPairingRequest(..) first");
            }

            // Prefix the pairing request with its opcode
            var preq = new byte[] { (byte)SmpOpcode.PairingRequest }.Concat<byte>(_lastPairingRequestNoOpCodeSend).ToArray();

            var iaddress = ConnectionInfo.OurOtaAddress;
            var raddress = ConnectionInfo.PeerOtaAddress;

            ControllerLogDebug("iaddress: {0}", iaddress);
            ControllerLogDebug("raddress: {0}", raddress);

            // C1 inputs: tk, our random, the stored response, the rebuilt request, our address as
            // initiator and the peer's as responder.
            var value = CryptoToolbox.C1(tk, mrand, _lastPairingResponseReceived, preq, iaddress, raddress);

            var response = await _smpManager.SendCommandAsync<GenericDataResponse>(ConnectionInfo.ConnectionHandle, SmpOpcode.PairingConfirm, value, SmpOpcode.PairingConfirm, cancellationToken).ConfigureAwait(false);
            // A confirm that is not sixteen bytes throws SmpException without Pairing Failed being
            // sent.
            if (response.Value.Length != 16)
            {
                LogThrowSmpError("Invalid Pairing Confirm received");
            }

            return response.Value.ToArray();
        }

        private async Task<byte[]> SendPairingRandomAsync(byte[] mrand, CancellationToken cancellationToken)
        {
            if (mrand == null)
            {
                throw new InvalidOperationException("Must call SendPairingConfirm(..) first");
            }

            // Sends our random and waits for the peer's, which PairingGenericDataHandler returns
            // without its opcode.
            var response = await _smpManager.SendCommandAsync<GenericDataResponse>(ConnectionInfo.ConnectionHandle, SmpOpcode.PairingRandom, mrand, SmpOpcode.PairingRandom, cancellationToken).ConfigureAwait(false);
            if (response.Value.Length != 16)
            {
                LogThrowSmpError("Invalid Pairing Random received");
            }

            return response.Value.ToArray();
        }

        /// <summary>
        /// Recomputes the peer's confirm with the same inputs as our own, substituting the peer
        /// random, and compares byte by byte; arrays of different length do not match.
        /// </summary>
        bool VerifySConfirm(byte[] srand, byte[] sconfirm, byte[] tk)
        {
            // Prefix the pairing request with its opcode
            var preq = new byte[] { (byte)SmpOpcode.PairingRequest }.Concat<byte>(_lastPairingRequestNoOpCodeSend).ToArray();

            var iaddress = ConnectionInfo.OurOtaAddress;
            var raddress = ConnectionInfo.PeerOtaAddress;

            var ourSconfirm = CryptoToolbox.C1(tk, srand, _lastPairingResponseReceived, preq, iaddress, raddress);

            if (Logger.IsDebugEnabled)
            {
                ControllerLogDebug("Received sconfirm = {0}", sconfirm.DebugBufferToString());
                ControllerLogDebug("Computed sconfirm = {0}", ourSconfirm.DebugBufferToString());
            }

            return ourSconfirm.SequenceEqual(sconfirm);
        }

        /// <summary>
        /// The key handlers share one pattern: check the length, store the payload in a field, and
        /// signal the countdown in finally. A malformed PDU thus still counts, so the waiting
        /// method is not held until its timeout, and the SmpException still reaches the caller.
        /// </summary>
        private Task EncryptionInformationHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            try
            {
                if (packet.Length < 17)
                {
                    LogThrowSmpError("Invalid packet size");
                }

                // Get long term key, maked by using the negotiated Encryption Key Size:
                var ltk = packet.Skip(1).Take(16).ToArray();
                _ltk = CryptoToolbox.MaskStkWithKeySize(ltk, _actualKeySize);

                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("EncryptionInformation received. LTK : <hidden>");
                }
            }
            finally
            {
                SignalKeysCountDownEvent();
            }

            return Task.CompletedTask;
        }

        private Task MasterIdentificationHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            try
            {
                if (packet.Length < 10)
                {
                    LogThrowSmpError("Invalid packet size");
                }

                // EDIV is read with BitConverter from bytes 1 and 2 in the machine's byte order,
                // and Rand is taken from byte 3 on.
                _ediv = BitConverter.ToUInt16(packet, 1);
                _rand = packet.Skip(3).Take(8).ToArray();

                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("MasterIdentification received. EDIV: 0x{0:X}, Rand: {1}", _ediv, _rand.DebugBufferToString());
                }
            }
            finally
            {
                SignalKeysCountDownEvent();
            }
            return Task.CompletedTask;
        }

        private Task IdentityInformationHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            try
            {
                if (packet.Length < 17)
                {
                    LogThrowSmpError("Invalid packet size");
                }

                // Bytes 1 to 16 are the peer's IRK, stored as received.
                _irk = packet.Skip(1).Take(16).ToArray();
                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("IdentityInformation received. IRK : <hidden>");
                }
            }
            finally
            {
                SignalKeysCountDownEvent();
            }

            return Task.CompletedTask;
        }

        private Task IdentityAddressInformationHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            try
            {
                if (packet.Length < 8)
                {
                    LogThrowSmpError("Invalid packet size");
                }

                // Byte 1 gives the address type: 0x00 means public and any other value is treated
                // as random.
                var addressType = packet[1] == 0x00 ? AddressType.Public : AddressType.Random;

                // Bytes 2 to 7 hold the address, reversed here from the order in the PDU.
                var addressValue = packet.Skip(2).Take(6).Reverse();

                _identityAddress = new Address(addressType, addressValue);

                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("IdentityAddressInformation received. Public Device Address: {0}", _identityAddress);
                }
            }
            finally
            {
                SignalKeysCountDownEvent();
            }

            return Task.CompletedTask;
        }

        private Task SigningInformationHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            try
            {
                if (packet.Length < 17)
                {
                    LogThrowSmpError("Invalid packet size");
                }

                // Bytes 1 to 16 are the peer's CSRK; the first-time identity in RestoreBondAsync
                // takes it from this field.
                _csrk = packet.Skip(1).Take(16).ToArray();

                if (Logger.IsDebugEnabled)
                {
                    ControllerLogDebug("SigningInformation received. CSRK : <hidden>");
                }
            }
            finally
            {
                SignalKeysCountDownEvent();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles a peer Security Request. It is dropped while a Pairing Response is awaited,
        /// while the connection is Bonding, or while encryption starts, checked in that order.
        /// Otherwise it is passed to OnSecurityRequest with the decoded AuthReq, or answered with
        /// PairingNotSupported when no handler is attached.
        /// </summary>
        private async Task SecurityRequestHandlerAsync(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            if (packet.Length < 2)
            {
                LogThrowSmpError("Invalid packet size");
            }

            // Byte 1 carries the peer's AuthReq; it is decoded and logged before any of the checks
            // below.
            var elnedorSecurityCapabilities = EncodingHelpers.DecodeAuthReq(packet[1]);
            ControllerLogDebug("Slave Security Request Command received. AuthReq: {0}", elnedorSecurityCapabilities);

            if (_waitingForPairingResponse)
            {
                Logger.Warn("Received a Security Request while waiting for Pairing Response. Ignore!");
                return;
            }

            if (ConnectionInfo.State == ConnectionState.Bonding)
            {
                // We are initiating the bonding so discard the Slave_Security_Request packet
                ControllerLogDebug("Connection {0}: Pairing in progress. Ignoring Slave Security Request", ConnectionInfo.ConnectionHandle, ConnectionInfo.State);
                return;
            }

            if (_encryptionInProgress)
            {
                // Encryption is in progress, discard the Slave_Security_Request packet
                ControllerLogDebug("Connection {0}: Encryption in progress. Ignoring Slave Security Request", ConnectionInfo.ConnectionHandle, ConnectionInfo.State);
                return;
            }
            var handler = OnSecurityRequest;
            if (handler == null)
            {
                // We are not configured for callback when security is requested so we will
                // send a Pairing Failed pdu with Pairing Not Supported and ignore the pdu
                ControllerLogDebug("No Security Request handler configured. Sending Pairing Failed/Pairing Not Supported response to slave");
                await SendPairingFailedAsync(SmpErrorCode.PairingNotSupported, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var e = new SecurityRequestEventArgs(elnedorSecurityCapabilities);
                await EventHelpers.InvokeUserEventAsync(this, nameof(OnSecurityRequest), handler, e, InvokeMethodAsync.Default, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only logs the opcode; the peer receives no reply.
        /// </summary>
        private Task UnsupportedSlaveCommandHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            if (packet.Length < 1)
            {
                LogThrowSmpError("Invalid packet size");
            }

            var opcode = (SmpOpcode)packet[0];
            ControllerLogWarn("Connection {0}: Received unsupported SMP Slave Command: {1} (0x{2:X2})", ConnectionInfo.ConnectionHandle, opcode, packet[0]);
            return Task.CompletedTask;
        }

        private void SignalKeysCountDownEvent()
        {
            // Does nothing when no countdown is armed, so key PDUs outside an encryption call are
            // stored but not counted.
            _waitForKeysEvent?.Signal();
        }

        /// <summary>
        /// Setting the field to null after Dispose lets the next call arm a fresh countdown and
        /// stops stale signals.
        /// </summary>
        private void DisposeKeysCountDownEvent()
        {
            _waitForKeysEvent?.Dispose();
            _waitForKeysEvent = null;
        }

        /// <summary>
        /// Strips the opcode and completes the pending request with the rest. It serves Pairing
        /// Random, Public Key and DHKey Check; a null wfr throws here, unlike in the confirm
        /// handler.
        /// </summary>
        private static Task PairingGenericDataHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            var length = packet.Length - 1;
            var value = new byte[length];
            Array.Copy(packet, 1, value, 0, length);
            var response = new GenericDataResponse(value);
            wfr.SignalCompleted(response);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A solicited confirm completes the pending request with its payload as received. An
        /// unsolicited one is reversed and passed to _onConfirmValueReceived for the Secure
        /// Connections wait.
        /// </summary>
        private async Task PairingConfirmHandlerAsync(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle, ISecurityManager securityManager, CancellationToken cancellationToken)
        {
            var length = packet.Length - 1;
            var value = new byte[length];
            Array.Copy(packet, 1, value, 0, length);
            var response = new GenericDataResponse(value);;

            if (wfr != null)
            {
                wfr.SignalCompleted(response);
            }
            else
            {
                // we done got a confirm value response but no request for it, this means that we are running secure connection
                // in just-works mode.
                await _onConfirmValueReceived.Invoke(this, packet.Skip(1).Reverse().ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The connection must also implement IConnectionEx or the cast throws
        /// InvalidCastException. The previous state is returned.
        /// </summary>
        private ConnectionState SetConnectionState(ConnectionState state)
        {
            return ((IConnectionEx)_connection).SetConnectionState(state);
        }

        /// <summary>
        /// Always throws, so no caller continues past it. The message is formatted with
        /// string.Format, and any braces in it must be format placeholders.
        /// </summary>
        private static void LogThrowSmpError(string message, params object[] args)
        {
            var theMessage = string.Format(message, args);
            Logger.Error("SMP error: {0}", theMessage);
            throw new SmpException(theMessage);
        }

        /// <summary>
        /// Returns null for an opcode with no entry.
        /// </summary>
        internal ResponseHandler GetResponseHandler(SmpOpcode opcode)
        {
            return !_responseHandlers.TryGetValue(opcode, out var handler) ? null : handler;
        }

        /// <summary>
        /// PairingRandom, PairingPublicKey and PairingDhKeyCheck share the generic handler;
        /// SmpOpcode.None routes to the handler that logs unsupported commands.
        /// </summary>
        private Dictionary<SmpOpcode, ResponseHandler> GetResponseHandlerMap()
        {
            return new Dictionary<SmpOpcode, ResponseHandler>
            {
                [SmpOpcode.PairingResponse] = PairingResponseHandler,
                [SmpOpcode.PairingConfirm] = PairingConfirmHandlerAsync,
                [SmpOpcode.PairingRandom] = PairingGenericDataHandler,
                [SmpOpcode.EncryptionInformation] = EncryptionInformationHandler,
                [SmpOpcode.MasterIdentification] = MasterIdentificationHandler,
                [SmpOpcode.IdentityInformation] = IdentityInformationHandler,
                [SmpOpcode.IdentityAddressInformation] = IdentityAddressInformationHandler,
                [SmpOpcode.SigningInformation] = SigningInformationHandler,
                [SmpOpcode.SecurityRequest] = SecurityRequestHandlerAsync,
                [SmpOpcode.PairingPublicKey] = PairingGenericDataHandler,
                [SmpOpcode.PairingDhKeyCheck] = PairingGenericDataHandler,
                [SmpOpcode.None] = UnsupportedSlaveCommandHandler,
            };
        }

        /// <summary>
        /// Maps an authentication method to an MITM expected verification method.
        /// </summary>
        private static PairingVerificationMethod MapToPairingVerificationMethod(KeyGenerationMethod authenticationMethod)
        {
            // Both passkey methods map to PasskeyEntry, both out-of-band methods to OutOfBand, and
            // any other method to None.
            switch (authenticationMethod)
            {
                case KeyGenerationMethod.JustWorks:
                    return PairingVerificationMethod.Bonded;

                case KeyGenerationMethod.PasskeyConfirm:
                    return PairingVerificationMethod.Bonded; // basically just-works

                case KeyGenerationMethod.PasskeyEntry:
                    return PairingVerificationMethod.PasskeyEntry;

                case KeyGenerationMethod.PasskeyDisplay:
                    return PairingVerificationMethod.PasskeyEntry;

                case KeyGenerationMethod.LeSCOutOfBand:
                    return PairingVerificationMethod.OutOfBand;

                case KeyGenerationMethod.LegacyOutOfBand:
                    return PairingVerificationMethod.OutOfBand;

                default:
                    return PairingVerificationMethod.None;
            }
        }

        /// <summary>
        /// Runs before the base constructor and returns Logger for it.
        /// </summary>
        private static ILogger ValidateAll(IConnection connection, IHciController hciController, ISecurityManager smpManager)
        {
            if(connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if(hciController == null)
            {
                throw new ArgumentNullException(nameof(hciController));
            }

            if(smpManager == null)
            {
                throw new ArgumentNullException(nameof(smpManager));
            }

            return Logger;
        }

        /// <summary>
        /// Managed cleanup only: clears the security request subscribers and the confirm subscriber
        /// and disposes the key countdown; with disposing false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnSecurityRequest = null;
                DisposeKeysCountDownEvent();
                _onConfirmValueReceived = null;
            }
        }

        /// <summary>
        /// Suppressing finalization matches Dispose(false) doing nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Per the fourth note under table 2.6 in the Bluetooth Volume 3 Part H 2.5.1, the lesser 
        /// device input/output capabilities dictates the authentication method to be used when Authentication
        /// Requirements Flag is set to MITM.
        /// 
        /// To fit the code to something readable (and with mappings from the spec)
        /// we take the rows and put them in columns.
        /// </summary>
        private static readonly KeyGenerationMethod[,] MasterToSlaveIoLegacyMap = {
            //                                                      Slave
            //                                                      ------                      Master
            //Display     Display     Keyboard    No-Output   Display     Keyboard    No-Output   ------
                                                                                                // ├─┬─►Display
            { KeyGenerationMethod.JustWorks,            KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyEntry,   KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyEntry },             //◄┘ │ 
            { KeyGenerationMethod.JustWorks,            KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyEntry,   KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyEntry },             //│  ├─►Keyboard
            { KeyGenerationMethod.PasskeyDisplay,       KeyGenerationMethod.PasskeyDisplay,        KeyGenerationMethod.PasskeyEntry,   KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyDisplay },            //◄──┤ │
            { KeyGenerationMethod.JustWorks,            KeyGenerationMethod.JustWorks,             KeyGenerationMethod.JustWorks,      KeyGenerationMethod.JustWorks,             KeyGenerationMethod.JustWorks },                 //│  ├─►No-Output
            { KeyGenerationMethod.PasskeyDisplay,       KeyGenerationMethod.PasskeyDisplay,        KeyGenerationMethod.PasskeyEntry,   KeyGenerationMethod.JustWorks,             KeyGenerationMethod.PasskeyDisplay }             //◄──┘ │
        };
    }
}
