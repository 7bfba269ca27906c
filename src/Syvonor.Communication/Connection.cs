/*
 * Represents one link, keyed by a connection handle, and sends its events through an event
 * throttler. Controllers for HCI, ATT, GAP, GATT, SMP and L2CAP signalling are created on first
 * request by the controller factory and then cached. Each controller request first checks that
 * State is not Idle. A public event subscription hooks the matching controller event once, and
 * each firing goes through InvokeThrottledEventAsync, which reads the current subscribers and
 * awaits them one at a time. Disconnection sets State to Idle; the reported path,
 * FireOnDisconnectAsync, also disposes the connection after the OnDisconnect subscribers run.
 */
namespace Syvonor.Communication
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Base;
    using Base.ATT;
    using Base.GAP;
    using Base.GATT;
    using Base.HCI;
    using Base.HCI.Response;
    using Base.L2CAP;
    using Base.SMP;
    using Core;
    using Core.Domain;
    using Domain;
    using HCI;
    using Syvonor.Logging;

    public class Connection : IConnectionEx
    {
        private static ILogger Logger => LogManager.GetLogger<Connection>();

        private readonly IControllerFactory _controllerFactory;
        private readonly IEventThrottler _eventThrottler;
        private IHciController _hciController;
        private IAttController _attController;
        private IGapController _gapController;
        private IGattController _gattController;
        private ISmpController _smpController;
        private IL2CapSignallingController _il2CapSignallingController;

        /// <summary>
        /// Each flag records that the matching controller event already has this connection's
        /// throttle method attached, so adding more subscribers never attaches it twice.
        /// </summary>
        private bool _interceptConnectionParametersUpdated;
        private bool _interceptOnMtuSizeChange;
        private bool _interceptOnSecurityRequest;
        private bool _interceptOnSmpError;

        /// <summary>
        /// Set by the first Dispose(true) call, so later calls do nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Backing delegate fields for the custom event accessors below; the throttle methods read
        /// these fields at the moment they fire, not when they subscribe.
        /// </summary>
        private event AsyncEventHandler<ConnectionUpdatedEventArgs> _onConnectionParametersUpdated;

        private event AsyncEventHandler<MtuSizeChangedEventArgs> _onMtuSizeChange;

        private event AsyncEventHandler<SecurityRequestEventArgs> _onSecurityRequest;

        private event AsyncEventHandler<SmpErrorEventArgs> _onSmpError;

        protected IHciLayer HciLayer { get; }

        public ConnectionState State { get; internal set; }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        ConnectionState IConnectionEx.SetConnectionState(ConnectionState state)
        {
            this.State = state;
            return state;
        }

        bool IConnectionEx.AttInvalidated { get; set; }

        bool IConnectionEx.IndicationPending { get; set; }

        public event AsyncEventHandler<OnL2CapSignallingEventArgs> OnL2CapSignalling;

        public event AsyncEventHandler<OnDisconnectEventArgs> OnDisconnect;

        public event AsyncEventHandler<ConnectionUpdatedEventArgs> OnConnectionParametersUpdated
        {
            add
            {
                // The IsConnected check comes first because GetController throws when State is
                // Idle. A subscriber added while disconnected is still stored, but the controller
                // hook waits until a later add happens while connected.
                if (!this._interceptConnectionParametersUpdated && this.IsConnected)
                {
                    // ensure event throttling is active
                    var hciController = this.GetController<IHciController>();
                    hciController.OnConnectionParametersUpdated += this.Throttle_OnConnectionParametersUpdatedAsync;
                    this._interceptConnectionParametersUpdated = true;
                }

                // The subscriber is stored whether or not the controller was hooked; removing it
                // never unhooks the controller.
                this._onConnectionParametersUpdated += value;
            }

            remove
            {
                this._onConnectionParametersUpdated -= value;
            }
        }

        public event AsyncEventHandler<MtuSizeChangedEventArgs> OnMtuSizeChange
        {
            add
            {
                if (!this._interceptOnMtuSizeChange && this.IsConnected)
                {
                    // ensure event throttling is active
                    var attController = this.GetController<IAttController>();
                    attController.OnMtuSizeChange += this.Throttle_OnMtuSizeChange;
                    this._interceptOnMtuSizeChange = true;
                }

                this._onMtuSizeChange += value;
            }

            remove
            {
                this._onMtuSizeChange -= value;
            }
        }

        public event AsyncEventHandler<SecurityRequestEventArgs> OnSecurityRequest
        {
            add
            {
                if (!this._interceptOnSecurityRequest && this.IsConnected)
                {
                    // ensure event throttling is active
                    var smpController = this.GetController<ISmpController>();
                    smpController.OnSecurityRequest += this.Throttle_OnSecurityRequestAsync;
                    this._interceptOnSecurityRequest = true;
                }

                this._onSecurityRequest += value;
            }

            remove
            {
                this._onSecurityRequest -= value;
            }
        }

        public event AsyncEventHandler<SmpErrorEventArgs> OnSmpError
        {
            // A guard flag ensures the SMP controller is hooked only once, however many
            // subscribers are added.
            add
            {
                // Unlike the other three events, this path has no IsConnected check, so adding a
                // subscriber while State is Idle throws HciDisconnectedException from
                // GetController.
                if (!this._interceptOnSmpError)
                {
                    // ensure event throttling is active
                    var smpController = this.GetController<ISmpController>();
                    smpController.OnSmpError += this.Throttle_OnSmpErrorAsync;
                    this._interceptOnSmpError = true;
                }

                this._onSmpError += value;
            }

            remove
            {
                this._onSmpError -= value;
            }
        }

        public ConnectionHandle ConnectionHandle { get; }
        public Address OurAddress { get; }
        public Address PeerAddress { get; }
        public Address OurOtaAddress { get; }
        public Address PeerOtaAddress { get; }
        public ConnectionParameters Parameters { get; }

        public bool ThrottleEvents
        {
            get => this._eventThrottler.ThrottleEvents;
            // The flag lives on the throttler, so a change here applies to every event this
            // connection fires from then on.
            set
            {
                Logger.Debug("Connection Event Throttling {0}", value ? "enabled" : "disabled");
                this._eventThrottler.ThrottleEvents = value;
            }
        }

        public IGattController Gatt
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                return this.GetController<IGattController>();
            }
        }

        public bool IsHighPriority { get; }
        public ConnectionPriority ConnectionPriority { get; }
        public bool IsConnected
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                // Any state other than Idle counts as connected, including states set through
                // SetConnectionState.
                return this.State != ConnectionState.Idle;
            }
        }

        /// <summary>
        /// The four addresses, the HCI layer and the controller factory are required; a null for
        /// any of them throws ArgumentNullException. The handle is a value and is not checked.
        /// </summary>
        public Connection(ConnectionHandle connectionHandle, Address ourAddress, Address peerAddress,
            Address ourOtaAddress, Address peerOtaAddress, bool ishighPriority, IHciLayer hciLayer,
            IControllerFactory controllerFactory)
        {
            this.ConnectionHandle = connectionHandle;
            this.OurAddress = ourAddress ?? throw new ArgumentNullException(nameof(ourAddress));
            this.PeerAddress = peerAddress ?? throw new ArgumentNullException(nameof(peerAddress));
            this.OurOtaAddress = ourOtaAddress ?? throw new ArgumentNullException(nameof(ourOtaAddress));
            this.PeerOtaAddress = peerOtaAddress ?? throw new ArgumentNullException(nameof(peerOtaAddress));
            this.IsHighPriority = ishighPriority;
            // Example: passing true gives IsHighPriority true and ConnectionPriority.High; passing
            // false gives Normal.
            this.ConnectionPriority = ishighPriority ? ConnectionPriority.High : ConnectionPriority.Normal;
            this.HciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
            this._controllerFactory = controllerFactory ?? throw new ArgumentNullException(nameof(controllerFactory));
            this._eventThrottler = new EventThrottler(true);
            this.Parameters = new ConnectionParameters();
            // A new connection starts as Connected, so its controllers and events can be used at
            // once.
            this.State = ConnectionState.Connected;
            Logger.Debug("Instantiating {0}(Connection Handle: {1}, High-Priority: {2})", typeof(Connection).Name, connectionHandle, ishighPriority);
        }

        /// <summary>
        /// Matches the exact interface type. Asking for a base or derived interface, such as
        /// IController itself, falls through to the ArgumentException at the end.
        /// </summary>
        public T GetController<T>() where T : IController
        {
            // Throws HciDisconnectedException once State is Idle, including after Dispose, so
            // cached controllers are never handed out for a dead link.
            this.MustBeValid();

            if (typeof(T) == typeof(IHciController))
            {
                // The ??= pattern calls the factory only while the cached field is null; later
                // calls reuse the same controller instance for this handle.
                return (T)(this._hciController ?? (this._hciController = this._controllerFactory.GetController<IHciController>(this.ConnectionHandle)));
            }

            if (typeof(T) == typeof(IAttController))
            {
                return (T)(this._attController ?? (this._attController = this._controllerFactory.GetController<IAttController>(this.ConnectionHandle)));
            }

            if (typeof(T) == typeof(IGapController))
            {
                return (T)(this._gapController ?? (this._gapController = this._controllerFactory.GetController<IGapController>(this.ConnectionHandle)));
            }

            if (typeof(T) == typeof(IGattController))
            {
                return (T)(this._gattController ?? (this._gattController = this._controllerFactory.GetController<IGattController>(this.ConnectionHandle)));
            }

            if (typeof(T) == typeof(ISmpController))
            {
                return (T)(this._smpController ?? (this._smpController = this._controllerFactory.GetController<ISmpController>(this.ConnectionHandle)));
            }

            if (typeof(T) == typeof(IL2CapSignallingController))
            {
                return (T)(this._il2CapSignallingController ?? (this._il2CapSignallingController = this._controllerFactory.GetController<IL2CapSignallingController>(this.ConnectionHandle)));
            }

            throw new ArgumentException("Unknown controller type: " + typeof(T).Name);
        }

        public async Task<DisconnectionResponse> DisconnectAsync(HciErrorCode reason, bool waitForDisconnect, CancellationToken cancellationToken)
        {
            Logger.LogApiCall("Disconnect(Connection Handle: {0}, reason: 0x{1:X}, waitForDisconnect: {2})", this.ConnectionHandle, reason, waitForDisconnect);
            if (!this.IsConnected)
            {
                // An already idle connection returns a made-up response with status 0 and the
                // given reason instead of calling the HCI layer. Repeated disconnect calls
                // therefore do not throw.
                return new DisconnectionResponse(0, this.ConnectionHandle, (byte)reason);
            }

            // throws if not valid
            this.MustBeValid();

            var response = await this.HciLayer.DisconnectAsync(this.ConnectionHandle, reason, cancellationToken)
                                                 .ConfigureAwait(false);

            // State changes only when the HCI layer reports success; on failure the connection
            // stays usable and the response is passed back to the caller.
            if (response.IsSuccess)
            {
                this.State = ConnectionState.Idle;
            }

            return response;
        }

        public virtual async Task FireOnDisconnectAsync(HciErrorCode reason, string reasonText, CancellationToken cancellationToken)
        {
            Logger.Debug("FireOnDisconnect({0}, '{1}', Connection Handle: {2})", reason, reasonText, this.ConnectionHandle);
            // State is set to Idle before any handler runs, so handlers see IsConnected as false
            // and cannot request controllers.
            this.State = ConnectionState.Idle;
            await this.Throttle_OnDisconnectAsync(new OnDisconnectEventArgs(this, reason, reasonText), cancellationToken)
                                .ConfigureAwait(false);
        }

        public virtual async Task<OnL2CapSignallingEventArgs> FireOnL2CapSignallingUpdateConnectionAsync(OnL2CapSignallingEventArgs eventArgs, CancellationToken cancellationToken)
        {
            Logger.Debug("FireOnL2CapSignallingUpdateConnection() : {0}", eventArgs);

            // The same event args object is returned after the handlers run, so the caller can
            // read what they set on it, such as the combined Cancel flag.
            await this.Throttle_OnL2CapSignallingAsync(eventArgs, cancellationToken).ConfigureAwait(false);

            return eventArgs;
        }

        public void ClearOnDisconnect()
        {
            // Drops every OnDisconnect subscriber at once.
            this.OnDisconnect = null;
        }

        private async Task Throttle_OnConnectionParametersUpdatedAsync(object sender,
            ConnectionUpdatedEventArgs e, CancellationToken cancellationToken)
        {
            // Passes a lambda instead of the delegate itself, so subscribers added or removed
            // before the throttler runs the action are taken into account.
            await this.InvokeThrottledEventAsync(nameof(OnConnectionParametersUpdated),
                () => this._onConnectionParametersUpdated, sender, e, false, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task Throttle_OnMtuSizeChange(object sender, MtuSizeChangedEventArgs e,
            CancellationToken cancellationToken)
        {
            await this.InvokeThrottledEventAsync(nameof(OnMtuSizeChange),
                () => this._onMtuSizeChange, sender, e, false, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task Throttle_OnDisconnectAsync(OnDisconnectEventArgs e, CancellationToken cancellationToken)
        {
            // The handler returned by GetHandler is a single delegate that wraps OnDisconnect, so
            // the throttler sees exactly one invocation.
            await this.InvokeThrottledEventAsync(nameof(OnDisconnect),
                GetHandler, this, e, false, cancellationToken)
                .ConfigureAwait(false);

            AsyncEventHandler<OnDisconnectEventArgs> GetHandler()
            {
                async Task DisconnectHandler(object eventSender,
                    OnDisconnectEventArgs eventException, CancellationToken eventCancellationToken)
                {
                    try
                    {
                        if (this.OnDisconnect != null)
                        {
                            await this.OnDisconnect(eventSender, eventException, eventCancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Runs even if OnDisconnect throws, so a reported disconnect always ends
                        // with the connection disposed and its throttler released.
                        this.Dispose();
                    }
                }

                return DisconnectHandler;
            }
        }

        private async Task Throttle_OnL2CapSignallingAsync(OnL2CapSignallingEventArgs e, CancellationToken cancellationToken)
        {
            // Each handler sees Cancel as false, because the predicate resets it after the handler
            // runs. The predicate ORs each handler's value into cancelSet and always returns
            // false, so every handler runs. The combined result is written back once all handlers
            // finish. Example: with handlers A (sets Cancel) and B (leaves it false), cancelSet
            // ends true and e.Cancel is true.
            var cancelSet = false;
            await this.InvokeThrottledEventAsync(nameof(OnL2CapSignalling),
                () => this.OnL2CapSignalling, this, e, true, cancellationToken,
                (ee =>
                {
                    cancelSet |= ((ConnectionParameterUpdateRequestEventArgs)ee).Cancel;
                    ((ConnectionParameterUpdateRequestEventArgs)ee).Cancel = false;
                    return false;
                }))
                .ConfigureAwait(false);
            ((ConnectionParameterUpdateRequestEventArgs)e).Cancel |= cancelSet;
        }

        private async Task Throttle_OnSmpErrorAsync(object sender, SmpErrorEventArgs e, CancellationToken cancellationToken)
        {
            await this.InvokeThrottledEventAsync(nameof(OnSmpError),
                () => this._onSmpError, sender, e, false, cancellationToken)
                .ConfigureAwait(false);
        }


        private async Task Throttle_OnSecurityRequestAsync(object sender, SecurityRequestEventArgs e,
            CancellationToken cancellationToken)
        {
            // Passes block as true, as the L2CAP signalling path does; the other events pass
            // false. The flag goes to the throttler unchanged.
            await this.InvokeThrottledEventAsync(nameof(OnSecurityRequest),
                () => this._onSecurityRequest, sender, e, true, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task InvokeThrottledEventAsync<T>(string eventType, Func<AsyncEventHandler<T>> GetHandler, object sender, T eventArgs, bool block, CancellationToken cancellationToken, Predicate<T> stopNow = null) where T : EventArgs
        {
            // The throttler decides when the action runs. Everything inside the lambda, including
            // reading the handler, happens at that later point.
            await this._eventThrottler.InvokeEventAsync(eventType,
                async () =>
                {
                    // Null means no subscribers, so nothing runs and nothing is logged.
                    var eventAction = GetHandler();
                    if (eventAction != null)
                    {
                        //  Prevents handler interruption
                        foreach (AsyncEventHandler<T> invocationEvent in eventAction.GetInvocationList().Cast<AsyncEventHandler<T>>())
                        {
                            // Each subscriber is awaited in turn. An exception is logged and
                            // swallowed so that the remaining subscribers still run.
                            try
                            {
                                // handle each invocation separately
                                await invocationEvent(sender, eventArgs, cancellationToken).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "Exception in {0} handler ({1})", eventType, ex.Message);
                            }

                            // Checked after each subscriber, including one that threw; a true
                            // result skips the remaining subscribers.
                            if (stopNow?.Invoke(eventArgs) == true)
                            {
                                break;
                            }
                        }
                    }
                }, block, cancellationToken)
                .ConfigureAwait(false);
        }

        private void MustBeValid()
        {
            if (!this.IsConnected)
            {
                // Frame 1 is the method that called MustBeValid, and its name is logged to show
                // which use came after the disconnect.
                var method = (new System.Diagnostics.StackFrame(1))?.GetMethod();
                // Falls back to "<unknown>" when no method is found, and to the bare method name
                // when it has no declaring type.
                var name = method == null ? "<unknown>" :
                    method.DeclaringType == null ? method.Name : method.DeclaringType.FullName + "." + method.Name;
                Logger.Warn("Trying to use invalidated Connection Handle: {0} (caller: {1})", this.ConnectionHandle, name);
                throw new HCI.Exceptions.HciDisconnectedException($"No longer connected to device (Connection Handle: {this.ConnectionHandle})");
            }
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Connection: [Address: {this.PeerAddress.AddressBytesAsString()}, ConnectionHandle: {this.ConnectionHandle}, IsHighPriority: {this.IsHighPriority}, ConnectionPriority: {this.ConnectionPriority}, State: {this.State}, ThrottleEvents: {this._eventThrottler.ThrottleEvents}]";
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose(false) does nothing; only the first Dispose(true) call clears state.
            if (disposing && !this._disposed)
            {
                this._disposed = true;

                // Clears the L2CAP, connection-update, MTU and security-request subscribers;
                // OnDisconnect and OnSmpError subscribers are left as they are.
                this.OnL2CapSignalling = null;
                this._onConnectionParametersUpdated = null;
                this._onMtuSizeChange = null;
                this._onSecurityRequest = null;

                // Setting Idle makes every later GetController call and event hook that reaches it
                // throw HciDisconnectedException.
                this.State = ConnectionState.Idle;
                this._eventThrottler.Dispose();
            }
        }

        public void Dispose()
        {
            // Called from the OnDisconnect wrapper's finally block as well as by users of the
            // connection.
            this.Dispose(true);
        }
    }
}
