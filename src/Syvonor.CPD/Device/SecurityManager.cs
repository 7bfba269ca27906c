/*
 * Manages pairing and bond state for one BLE peer on behalf of a CPD host. It wraps a PairingAgent
 * and re-raises the agent's passkey callbacks as this class's public events. It also tracks the
 * peer's DeviceIdentity and whether the peer is known, and runs bonding, bond restore and
 * encryption refresh through the connection's SMP controller. Resolving an identity requires the
 * device to be disconnected, while bonding, restore and refresh need a live connection. Three CPD
 * settings are stored in the identity once one exists and in locked fallback fields before that.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Helpers;
using Syvonor.CPD.Internal;
using Syvonor.Domain;
using Syvonor.GATT.Server;
using Syvonor.Logging;
using Syvonor.SMP.Exceptions;

namespace Syvonor.CPD.Device
{
   internal class SecurityManager : ISecurityManager, ISecurityManagerEx, IDisposable
   {
      private readonly IBleHostController _controller;
      private readonly CPDevice _cpDevice;
      /// <summary>
      /// Source of bond, encryption, key-size and connection state; IsBonded, IsEncrypted,
      /// Capabilities and KeySize read it on every access.
      /// </summary>
      private readonly BleDevice _bleDevice;
      /// <summary>
      /// Created in the constructor and disposed in Dispose; PerformBondingAsync hands it to the
      /// SMP controller, so passkey prompts arrive through its events.
      /// </summary>
      private PairingAgent _pairingAgent;

      /// <summary>
      /// Used only while DeviceIdentity is null; once an identity exists, the property reads and
      /// writes the value on the identity instead.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private ClientSupportedFeaturesOptions _clientSupportedFeatures;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private bool _serviceChangedSubscription;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private DatabaseHash _databaseHash;

      /// <summary>
      /// The lock objects are static, so every SecurityManager instance locks on the same three
      /// objects when it touches its own fallback fields.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private static readonly object _clientSupportedFeaturesOptionsLock = new object();
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private static readonly object _serviceChangedSubscriptionLock = new object();
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private static readonly object _databaseHashLock = new object();

      /// <summary>
      /// Returned by GetByType and read by bonding, bond restore and security-request handling.
      /// </summary>
      public SecurityTestSettings SecurityTestSettings { get; }

      private static ILogger Logger => LogManager.GetLogger<SecurityManager>();

      [EditorBrowsable(EditorBrowsableState.Never)]
      public T GetByType<T>() where T: class
      {
         // SecurityTestSettings is the only type reachable this way; any other type argument
         // yields null.
         if(typeof (T) == typeof (SecurityTestSettings))
            return SecurityTestSettings as T;

         return null;
      }

      #region Events
      public event AsyncEventHandler<SecurityRequestEventArgs> OnSecurityRequest;

      public event AsyncEventHandler<SmpErrorEventArgs> OnSmpError;

      public event AsyncEventHandler<PasskeyEntryEventArgs> OnPasskeyEntry;

      public event AsyncEventHandler<PasskeyDisplayEventArgs> OnPasskeyDisplay;

      public event AsyncEventHandler<PasskeyConfirmEventArgs> OnPasskeyConfirm;
      #endregion

      #region Constructor

      public SecurityManager(IBleHostController controller, CPDevice cpDevice, BleDevice bleDevice)
      {
         _controller = controller ?? throw new ArgumentNullException(nameof(controller));
         _cpDevice = cpDevice ?? throw new ArgumentNullException(nameof(cpDevice));
         _bleDevice = bleDevice ?? throw new ArgumentNullException(nameof(bleDevice));

         // The pairing agent gets a fixed 30-second timeout.
         var timeout = TimeSpan.FromSeconds(30);

         SecurityTestSettings = new SecurityTestSettings();

         _pairingAgent = new PairingAgent(bleDevice, timeout);
         _pairingAgent.OnPasskeyEntry += PairingAgent_OnPasskeyEntryAsync;
         _pairingAgent.OnPasskeyDisplay += PairingAgent_OnPasskeyDisplayAsync;
         _pairingAgent.OnPasskeyConfirm += PairingAgent_OnPasskeyConfirmAsync;
         // Secure Connections are on by default; PerformBondingAsync copies this flag into the
         // bonding parameters.
         UseSecureConnections = true; 
      }

      /// <summary>
      /// Re-raises the agent's confirm prompt as OnPasskeyConfirm, copying the passkey into this
      /// namespace's own args type; the user's answer comes back through PasskeyConfirm.
      /// </summary>
      private async Task PairingAgent_OnPasskeyConfirmAsync(object sender, Communication.Base.SMP.PasskeyConfirmEventArgs e, CancellationToken cancellationToken)
      {
         var ea = new PasskeyConfirmEventArgs { Passkey = e.Passkey };
         await EventHelpers.InvokeUserEventAsync(sender, nameof(OnPasskeyConfirm), OnPasskeyConfirm, ea, InvokeMethodAsync.Run, cancellationToken).ConfigureAwait(false);
      }

      private async Task PairingAgent_OnPasskeyDisplayAsync(object sender, Communication.Base.SMP.PasskeyDisplayEventArgs e, CancellationToken cancellationToken)
      {
         // The display and entry args are built empty; the user replies through PasskeyDisplay or
         // PasskeyEntry.
         var ea = new PasskeyDisplayEventArgs();
         await EventHelpers.InvokeUserEventAsync(sender, nameof(OnPasskeyDisplay), OnPasskeyDisplay, ea, InvokeMethodAsync.Run, cancellationToken).ConfigureAwait(false);
      }

      private async Task PairingAgent_OnPasskeyEntryAsync(object sender, Communication.Base.SMP.PasskeyEntryEventArgs e, CancellationToken cancellationToken)
      {
         var ea = new PasskeyEntryEventArgs();
         await EventHelpers.InvokeUserEventAsync(sender, nameof(OnPasskeyEntry), OnPasskeyEntry, ea, InvokeMethodAsync.Run, cancellationToken).ConfigureAwait(false);
      }
      #endregion

      #region Interface: security

      /// <summary>
      /// Set by a successful resolve or bond and replaced on refresh. It is cleared by
      /// ClearIdentity, by a null bonding result and by an SMP failure during restore.
      /// </summary>
      public DeviceIdentity DeviceIdentity { get; private set; }
      /// <summary>
      /// Stays true after a bonding attempt even if no identity resulted; RestoreBondAsync refuses
      /// to run without it, and GetPeerAddressForConnect uses it to choose an identity address.
      /// </summary>
      public bool IsKnown { get; private set; }
      public bool IsBonded => _bleDevice.IsBonded();
      public bool IsEncrypted => _bleDevice.IsEncrypted();
      public bool IsAuthenticated => DeviceIdentity?.Authenticated ?? false;
      public SecurityCapabilities Capabilities => _bleDevice.BondingCapabilities();
      public int KeySize => _bleDevice.BondingKeySize();
      public bool IsInDebugMode { get; set; }
      public bool UseSecureConnections { get; set; }

      /// <summary>
      /// Wraps the single identity in an array and delegates to the array overload, so the result
      /// is 0 on a match and -1 otherwise.
      /// </summary>
      public async Task<int> ResolveDeviceIdentityAsync(DeviceIdentity deviceIdentity, CancellationToken cancellationToken, bool addToResolvingList)
      {
         if(deviceIdentity == null)
            throw new ArgumentNullException(nameof(deviceIdentity));
         ApiLoggingHelpers.LogApiCall(Logger, "CPD SecurityManager.ResolveDeviceIdentity(...)");

         _bleDevice.EnsureNotConnected();

         return await ResolveDeviceIdentityAsync(new[] {deviceIdentity}, cancellationToken, addToResolvingList).ConfigureAwait(false);
      }

      /// <summary>
      /// Tries each identity in order against the device's actual address and stops at the first
      /// hit, storing it as DeviceIdentity, setting IsKnown and returning its index. For example,
      /// with three identities where only the second resolves, the result is 1 and the third is
      /// never tried. When none match, including for an empty array, it returns -1 and leaves the
      /// state unchanged.
      /// </summary>
      public async Task<int> ResolveDeviceIdentityAsync(DeviceIdentity[] deviceIdentityList, CancellationToken cancellationToken, bool addToResolvingList)
      {
         if(deviceIdentityList == null)
            throw new ArgumentNullException(nameof(deviceIdentityList));
         ApiLoggingHelpers.LogApiCall(Logger, "CPD SecurityManager.ResolveDeviceIdentity([...])");
         _bleDevice.EnsureNotConnected();

         var address = _bleDevice.ActualAddress;

         for(var i = 0; i < deviceIdentityList.Length; ++i)
         {
            var di = deviceIdentityList[i];

            if(await TryResolveDeviceIdentityAsync(address, di, cancellationToken, addToResolvingList).ConfigureAwait(false))
            {
               DeviceIdentity = di;
               IsKnown = true;
               return i;
            }
         }

         return -1;
      }

      /// <summary>
      /// Resets only local state; IsBonded comes from the device and is not affected here.
      /// </summary>
      public void ClearIdentity()
      {
         ApiLoggingHelpers.LogApiCall(Logger, "CPD SecurityManager.ClearIdentity()");
         DeviceIdentity = null;
         IsKnown = false;
      }
      #endregion

      #region Interface: CPD

      /// <summary>
      /// When an identity exists, this setting is stored in it so that it travels with the
      /// identity; otherwise it goes to a fallback field under a lock. If bonding starts with no
      /// identity, the new identity receives the fallback value.
      /// </summary>
      public ClientSupportedFeaturesOptions ClientSupportedFeatures
      {
         get
         {
            if(DeviceIdentity == null)
            {
               lock(_clientSupportedFeaturesOptionsLock)
               {
                  return _clientSupportedFeatures;
               }
            }

            return DeviceIdentity.ClientSupportedFeatures;
         }

         set
         {
            if(DeviceIdentity == null)
            {
               lock(_clientSupportedFeaturesOptionsLock)
               {
                  _clientSupportedFeatures = value;
               }
               return;
            }

            DeviceIdentity.ClientSupportedFeatures = value;
         }
      }

      /// <summary>
      /// Uses the same identity-or-fallback split as ClientSupportedFeatures, with its own lock.
      /// </summary>
      public bool ServiceChangedSubscription
      {
         get
         {
            if(DeviceIdentity == null)
            {
               lock(_serviceChangedSubscriptionLock)
               {
                  return _serviceChangedSubscription;
               }
            }

            return DeviceIdentity.ServiceChangedSubscription;
         }

         set
         {
            if(DeviceIdentity == null)
            {
               lock(_serviceChangedSubscriptionLock)
               {
                  _serviceChangedSubscription = value;
               }
               return;
            }

            DeviceIdentity.ServiceChangedSubscription = value;
         }
      }

      /// <summary>
      /// Uses the same identity-or-fallback split as ClientSupportedFeatures, with its own lock.
      /// </summary>
      public DatabaseHash DatabaseHash
      {
         get
         {
            if(DeviceIdentity == null)
            {
               lock(_databaseHashLock)
               {
                  return _databaseHash;
               }
            }

            return DeviceIdentity.DatabaseHash;
         }

         set
         {
            if(DeviceIdentity == null)
            {
               lock(_databaseHashLock)
               {
                  _databaseHash = value;
               }
               return;
            }

            DeviceIdentity.DatabaseHash = value;
         }
      }
      #endregion

      /// <summary>
      /// Needs an established bond, a stored identity and a live connection. It converts the stored
      /// keys to a ConnectedDeviceIdentity and has the SMP controller refresh encryption with them.
      /// It then rebuilds DeviceIdentity from the returned keys, keeping the privacy mode and the
      /// three CPD settings.
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      public async Task RefreshEncryptionAsync(CancellationToken cancellationToken)
      {
         ApiLoggingHelpers.LogApiCall(Logger, "CPD SecurityManager.RefreshEncryption()");

         EnsureBonded();
         var connection = EnsureConnected();

         // The rebuilt identity records the connection's current over-the-air address as its local
         // address, while the refresh call itself uses the local address stored in the old
         // identity.
         var localAddr = connection.OurOtaAddress;
         var cdi = ConnectedDeviceIdentityFromDeviceIdentity(DeviceIdentity);

         var restoredCdi = await connection.GetSmpController()
                                           .RefreshEncryptionAsync(cdi, DeviceIdentity.LocalAddress, cancellationToken)
                                           .ConfigureAwait(false);

         DeviceIdentity = DeviceIdentityVersionAdapter.CreateFromConnectedDeviceIdentity(restoredCdi, localAddr, DeviceIdentity.PrivacyMode, DeviceIdentity.ClientSupportedFeatures, DeviceIdentity.ServiceChangedSubscription, DeviceIdentity.DatabaseHash);
      }

      /// <summary>
      /// Either restores the existing bond through a test-setting shortcut or runs full bonding
      /// through the SMP controller, then stores the resulting identity and registers it for
      /// address resolution. Returns the new identity, or null when the controller produced none.
      /// </summary>
      [SuppressMessage("Common Practices and Code Improvement", "T031:ConfigureAwait missing", Justification = "Will always run on same thread")]
      public async Task<DeviceIdentity> PerformBondingAsync(LePrivacyMode privacyMode = LePrivacyMode.NetworkPrivacy, CancellationToken cancellationToken = default(CancellationToken))
      {
         ApiLoggingHelpers.LogApiCall(Logger, "CPD SecurityManager.PerformBonding(...)");

         var connection = EnsureConnected();

         // The shortcut applies only when it is enabled in the test settings, the current identity
         // can be used for bonding, and that identity was authenticated or the configured
         // capabilities are NoInputNoOutput. In that case the existing identity is returned
         // unchanged after RestoreBondAsync.
         if(SecurityTestSettings.PerformBondingRestoreBondIfPossible)
         {
            if(DeviceIdentity != null && DeviceIdentity.CanBeUsedForBonding)
            {
               if(DeviceIdentity.Authenticated || SecurityTestSettings.Capabilities == IoCapabilities.NoInputNoOutput)
               {
                  await RestoreBondAsync(cancellationToken);
                  return DeviceIdentity;
               }
            }
         }

         // The local address and IRK come from the CPD device and are passed into the bonding
         // parameters.
         var localAddr = await _cpDevice.GetLocalBluetoothAddressAsync().ConfigureAwait(false);
         var irk = _cpDevice.GetIrk();

         var performBondingParms = new PerformBondingParms
         {
            LocalAddress = localAddr,
            Irk = irk,
            PairingAgent = _pairingAgent,
            UseDebugMode = IsInDebugMode,

            Capabilities = SecurityTestSettings.Capabilities,
            MinKeySize = SecurityTestSettings.MinKeySize,
            MaxKeySize = SecurityTestSettings.MaxKeySize,
            MinKeySizeForAttOperations = 7,

            RequestBonding = SecurityTestSettings.RequestBonding,

            RequestMITMOverride = SecurityTestSettings.RequestMITMOverride,

            OobDataFlags = SecurityTestSettings.OobDataFlags,

            AfterRequestBeforeConfirmEvent = SecurityTestSettings.AfterRequestBeforeConfirmEvent,
            DoStartEncryption = SecurityTestSettings.DoStartEncryption,
            UseSecureConnections = UseSecureConnections,
            InTestMode = SecurityTestSettings.TestMode,
            SecureConnectionsOnly = SecurityTestSettings.SecureConnectionsOnly,
            InitiatorEncKeyDistribution = SecurityTestSettings.InitiatorEncKeyDistribution
         };

         // Debug mode is only logged here; it takes effect through UseDebugMode, and as the log
         // says, only together with Secure Connections.
         if(IsInDebugMode)
         {
            Logger.Warn("RUNNING WITH DEBUG KEYS!");
            if(!UseSecureConnections)
            {
               Logger.Debug("Debug-Mode enabled but Secure-Connection is not enabled. Will have no effect");
            }
         }

         var connectedDeviceIdentity = await connection.GetSmpController()
                                                       .PerformBondingAsync(performBondingParms, cancellationToken)
                                                       .ConfigureAwait(false);

         // Used only for logging: Legacy maps to Legacy and any other valid type maps to
         // SecureConnections, while a null result or an Invalid type logs nothing.
         var pairingMethod = connectedDeviceIdentity?.PairingMethod;
         if(pairingMethod != null && pairingMethod != PairingType.Invalid)
         {
            var pm = pairingMethod == PairingType.Legacy ? PairingMethod.Legacy : PairingMethod.SecureConnections;
            Logger.Debug("Pairing method used: {0}", pm);
         }
         var pairingVerificationMethod = connectedDeviceIdentity?.PairingVerificationMethod ?? PairingVerificationMethod.None;
         Logger.Debug("Pairing verification method used: {0}", pairingVerificationMethod);

         Logger.Debug("Connected-Device-Identity:\n{0}", connectedDeviceIdentity == null ? "<none>" : connectedDeviceIdentity.ToString());
         IsKnown = true;   // Mark that we've been connected before even if we couldn't establish/restore bond!

         // A null result also discards any previous identity, while IsKnown stays true.
         if(connectedDeviceIdentity == null)
         {
            DeviceIdentity = null;
            return null;
         }

         // The CPD settings are read through the properties, so they come from the old identity if
         // one existed, otherwise from the fallback fields.
         DeviceIdentity = DeviceIdentityVersionAdapter.CreateFromConnectedDeviceIdentity(connectedDeviceIdentity, localAddr, privacyMode, ClientSupportedFeatures, ServiceChangedSubscription, DatabaseHash);
         // Any existing resolving-list entry for the identity address is removed before address
         // resolution is set up with the new identity.
         await _controller.Hci.LeRemoveDeviceFromResolvingListAsync(DeviceIdentity.Address, cancellationToken);
         await _cpDevice.SetupAddressResolutionAsync(DeviceIdentity, cancellationToken).ConfigureAwait(false);

         return DeviceIdentity;
      }

      /// <summary>
      /// Builds the SMP-side identity from the stored keys, passing null for each key the identity
      /// lacks, with pairing type Invalid and verification method None.
      /// </summary>
      private static ConnectedDeviceIdentity ConnectedDeviceIdentityFromDeviceIdentity(DeviceIdentity deviceIdentity)
      {
         var cdi = new ConnectedDeviceIdentity(deviceIdentity.Address, deviceIdentity.Ediv,
                                               deviceIdentity.HasIrk ? deviceIdentity.Irk : null,
                                               deviceIdentity.HasLtk ? deviceIdentity.Ltk : null,
                                               deviceIdentity.HasRand ? deviceIdentity.Rand : null,
                                               deviceIdentity.HasCsrk ? deviceIdentity.Csrk : null,
                                               false,
                                               PairingType.Invalid,
                                               PairingVerificationMethod.None,
                                               deviceIdentity.Authenticated,
                                               deviceIdentity.BondingUsed);
         return cdi;
      }

      /// <summary>
      /// Throws BondingException unless the device reports a bond and an identity is stored;
      /// RefreshEncryptionAsync reads its keys from that identity.
      /// </summary>
      private void EnsureBonded()
      {
         if(!IsBonded || DeviceIdentity == null)
            throw new BondingException("Bond has not been established");
      }

      private IConnection EnsureConnected()
      {
         return _bleDevice.EnsureConnected();
      }

      /// <summary>
      /// Matches either directly, when the address equals the identity address, or through the
      /// controller resolving a private address with the identity's IRK. An identity without an IRK
      /// can only match directly, and a direct match never touches the resolving list.
      /// </summary>
      private async Task<bool> TryResolveDeviceIdentityAsync(Address address, DeviceIdentity deviceIdentity,
                                                                    CancellationToken cancellationToken, bool addToResolvingList)
      {
         if(address.Equals(deviceIdentity.Address))
         {
            Logger.Debug("Resolved address {0}", ((AddressWithoutType)address).AddressBytesAsString());
            return true;
         }

         if(!deviceIdentity.HasIrk)
            return false;

         if(_controller.SecurityManager.TryResolveIdentity(address, deviceIdentity.Irk))
         {
            if(Logger.IsDebugEnabled)
            {
               Logger.Debug("Resolved Private address {0} => {1}", ((AddressWithoutType)address).AddressBytesAsString(), deviceIdentity.Address);
            }

            // Scanning is paused while address resolution is set up. It is resumed only if it was
            // running before, is not running now, and LastScanStop is earlier than the time taken
            // just after the pause, so a stop recorded after that moment keeps scanning off.
            if(addToResolvingList)
            {
               var wasScanning = await _cpDevice.PauseScanningAsync(cancellationToken).ConfigureAwait(false);
               var scanInterruptTime = DateTime.Now;

               if(wasScanning)
               {
                  Logger.Debug("Scan paused while restoring identity");
               }

               await _cpDevice.SetupAddressResolutionAsync(deviceIdentity, cancellationToken).ConfigureAwait(false);

               if(wasScanning && !_cpDevice.IsScanning && scanInterruptTime > _cpDevice.LastScanStop)
               {
                  await _cpDevice.ResumeScanningAsync(cancellationToken).ConfigureAwait(false);
                  Logger.Debug("Scan resumed after restoring identity");
               }
            }

            return true;
         }

         return false;
      }

      /// <summary>
      /// Re-encrypts with the keys of a previous bond instead of pairing again. It requires a
      /// connection and IsKnown, returns quietly when no identity is stored, and throws
      /// BondingException when the identity has no LTK. Both key-distribution formats are None, so
      /// no keys are requested.
      /// </summary>
      public async Task RestoreBondAsync(CancellationToken cancellationToken)
      {
         EnsureConnected();

         if(!IsKnown)
            throw new InvalidOperationException("Cannot automatically bond with device");

         if(DeviceIdentity == null)
            return;

         var cdi = ConnectedDeviceIdentityFromDeviceIdentity(DeviceIdentity);
         if(cdi.HasLtk == false)
            throw new BondingException("Bonding requires an Identity with an LTK");

         try
         {
            await Connection.GetSmpController().RestoreBondAsync(cdi, LeKeyDistributionFormats.None, LeKeyDistributionFormats.None, DeviceIdentity.LocalAddress, false, SecurityTestSettings.DoStartEncryption, SecurityTestSettings.TestMode, cancellationToken)
                            .ConfigureAwait(false);
         }
         catch(SmpDeviceException e)
         {
            DeviceIdentity = null;
            throw e;
         }
      }
      /// <summary>
      /// Each passkey reply forwards the user's answer to the pairing agent and returns the agent's
      /// result.
      /// </summary>
      public bool PasskeyConfirm(bool match)
      {
         return _pairingAgent.PasskeyConfirm(match);
      }

      public bool PasskeyEntry(int passkey)
      {
         return _pairingAgent.PasskeyEntry(passkey);
      }

      public bool PasskeyDisplay(int passkey)
      {
         return _pairingAgent.PasskeyDisplay(passkey);
      }

      /// <summary>
      /// For a known peer, returns the stored identity address retyped as an identity address:
      /// Public becomes PublicIdentity and any other type becomes RandomIdentity. Otherwise the
      /// given address is returned unchanged.
      /// </summary>
      internal Address GetPeerAddressForConnect(Address peerAddress)
      {
         if(DeviceIdentity == null || !IsKnown)
            return peerAddress;

         return Address.FromAddress(DeviceIdentity.Address, DeviceIdentity.Address.AddressType == AddressType.Public ? AddressType.PublicIdentity : AddressType.RandomIdentity);
      }

      /// <summary>
      /// Builds a new DeviceIdentity from the other instance's identity rather than sharing the
      /// object; a null source identity leaves this instance's identity untouched, while IsKnown is
      /// always copied.
      /// </summary>
      internal void CopySettingsFrom(SecurityManager instance)
      {
         if(instance.DeviceIdentity != null)
            DeviceIdentity = new DeviceIdentity(instance.DeviceIdentity);

         IsKnown = instance.IsKnown;
      }

      /// <summary>
      /// Looked up from the device on every access.
      /// </summary>
      private IConnection Connection => ((IBleDeviceEx)_bleDevice).GetByType<IConnection>();

      /// <summary>
      /// Handles a peer's Security Request. With a user handler, the handler runs on the thread
      /// pool without this method waiting for it. A continuation then sends Pairing Failed
      /// (PairingNotSupported) unless the handler set IsPairingSupported to true. Without a
      /// handler, Pairing Failed is sent at once.
      /// </summary>
      private async Task SmpOnSecurityRequestAsync(object sender, Communication.Base.SMP.SecurityRequestEventArgs e, CancellationToken cancellationToken)
      {
         Logger.Debug("Slave SecurityRequest Command Received: {0}", e);

         if(SecurityTestSettings.SecureConnectionsOnly && e.AuthReq.HasFlag(NibelungSecurityCapabilities.SecureConnections) == false)
         {
            Logger.Debug("Secure Connection Only mode, ignoring request");
         }

         if(!SecurityTestSettings.RequestBonding || !e.AuthReq.HasFlag(NibelungSecurityCapabilities.Bonding))
         {
            Logger.Debug("Bonding required, ignoring request");
         }

         var handler = OnSecurityRequest;

         if(handler != null)
         {
            Logger.Debug("Calling user OnSecurityRequest handler");
            // IsPairingSupported starts as false, so the handler must opt in to keep the request
            // alive.
            var args = new SecurityRequestEventArgs(Mappers.MapSecurityCapabilities(e.AuthReq), false, _bleDevice);

            _ = Task.Run(async () => await EventHelpers.InvokeUserEventAsync(_bleDevice, nameof(OnSecurityRequest), handler, args, InvokeMethodAsync.Run, cancellationToken).ConfigureAwait(false),  cancellationToken)
               .ContinueWith(async _ =>
               {
                  Logger.Debug("User OnSecurityRequest takes care of Bonding: {0}", args.IsPairingSupported);
                  if(!args.IsPairingSupported)
                  {
                     Logger.Debug("OnSecurityRequest handler indicate that Bonding is not supported. Sending Pairing Failed/Pairing Not Supported response to slave");
                     await Connection.GetSmpController().SendPairingFailedAsync(SmpErrorCode.PairingNotSupported, cancellationToken).ConfigureAwait(false);
                  }
                  else
                  {
                     Logger.Debug("OnSecurityRequest handler indicate that controller will initiate bonding procedure");
                  }
               }, TaskScheduler.Default);

         }
         else
         {
            Logger.Debug("No user-defined OnSecurityRequest handler. Sending Pairing-Failed to slave");
            await Connection.GetSmpController().SendPairingFailedAsync(SmpErrorCode.PairingNotSupported, cancellationToken).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Forwards SMP errors to OnSmpError on the thread pool with DontWait and returns a completed
      /// task at once; nothing is sent to the peer.
      /// </summary>
      private Task SmpOnSmpErrorAsync(object sender, Communication.Base.SMP.SmpErrorEventArgs e, CancellationToken cancellationToken)
      {
         Logger.Debug("Slave SecurityRequest Command Received: {0}", e);
         var handler = OnSmpError;

         if(handler != null)
         {
            Logger.Debug("Calling user OnSmpError handler");
            var args = new SmpErrorEventArgs(e.ConnectionHandle, e.ErrorCode);

            _ = Task.Run(async () => await EventHelpers.InvokeUserEventAsync(_bleDevice, nameof(OnSmpError), handler, args, InvokeMethodAsync.DontWait, cancellationToken).ConfigureAwait(false),  cancellationToken);
         }
         else
         {
            Logger.Debug("No user-defined OnSmpError handler.");
         }

         return Task.CompletedTask;
      }

      /// <summary>
      /// These return the private SMP handlers as delegates so they can be attached to an SMP
      /// controller's events.
      /// </summary>
      internal AsyncEventHandler<Communication.Base.SMP.SecurityRequestEventArgs> GetSecurityRequestHandler()
      {
         return SmpOnSecurityRequestAsync;
      }

      internal AsyncEventHandler<Communication.Base.SMP.SmpErrorEventArgs> GetSmpErrorHandler()
      {
         return SmpOnSmpErrorAsync;
      }

      /// <summary>
      /// Drops every user subscription; Dispose calls this.
      /// </summary>
      internal void ClearAllPublicHandlers()
      {
         OnSecurityRequest = null;
         OnSmpError = null;
         OnPasskeyConfirm = null;
         OnPasskeyDisplay = null;
         OnPasskeyEntry = null;
      }

      /// <summary>
      /// Disposes the pairing agent, then clears the user handlers.
      /// </summary>
      public void Dispose()
      {
         _pairingAgent?.Dispose();
         ClearAllPublicHandlers();
      }
   }
}
