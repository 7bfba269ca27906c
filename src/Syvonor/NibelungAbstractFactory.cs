/*
 * Builds and owns the object graph of one driver instance around an IDevice. It attaches to the
 * device under a random owner id, copies the options, and registers devices, layers, managers and
 * factories in a simple IoC container. Most public properties resolve their component from that
 * container on each access. Start wires the controller and connection factories to the resolved
 * HCI and L2CAP layers and then starts L2CAP signalling. Dispose marks the shared state as
 * closing, removes controllers, detaches from the device, unregisters it when it is not owned, and
 * disposes the container.
 */
using System;
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.IoC;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.GAP;
using Syvonor.HCI;
using Syvonor.HCI.Manager;
using Syvonor.HCI.Manager.Event;
using Syvonor.HCI.Manager.LoadBalancer;
using Syvonor.HCI.Manager.LoadBalancer.Allocators;
using Syvonor.HCI.Manager.PackageReader;
using Syvonor.L2CAP;
using Syvonor.L2CAP.Signalling;
using Syvonor.L2CAP.Signalling.Handlers;
using Syvonor.Logging;
using Syvonor.NoahLink;
using Syvonor.SMP;

namespace Syvonor
{
    public class NibelungAbstractFactory : INibelungAbstractFactory
    {
        /// <summary>
        /// Chooses whether the device stays registered for container disposal or is unregistered
        /// before the container is disposed.
        /// </summary>
        private readonly bool _disposeDevice;

        /// <summary>
        /// Guards Start so the wiring and L2CAP signalling start happen only once per factory.
        /// </summary>
        private bool _started;

        /// <summary>
        /// The key passed to Attach in the constructor and to Detach in Dispose. Both calls must
        /// use the same value.
        /// </summary>
        private readonly string _deviceOwnerId;

        /// <summary>
        /// Passed to the RemovedConnectionCache instance that the data load balancer shares.
        /// </summary>
        private static readonly TimeSpan RemovedConnectionCacheTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Shared through the container. Dispose sets ClosingDown on it before tearing anything
        /// down.
        /// </summary>
        private readonly INibelungState _nibelungState;

        #region private fields
        private bool _disposed;
        private readonly long _objectId;
        #endregion

        #region Logger

        // almost never show logs from factory classes but lets have them anyway.
        private static ILogger Logger { get { return LogManager.GetLogger<NibelungAbstractFactory>(); } }

        #endregion

        public Communication.IoC.IContainer Container { get; }

        /// <summary>
        /// Holds a Clone() of the caller's options, or new default options when the caller passed
        /// null.
        /// </summary>
        public NibelungOptions Options { get; protected set; }

        /// <summary>
        /// Each of these properties asks the container again on every access rather than caching
        /// the component.
        /// </summary>
        public virtual IDevice Device { get { return Container.Get<IDevice>(); } }

        /// <summary>
        /// Will create one if not yet created
        /// </summary>
        public virtual IBleHostController Controller
        {
            get { return Container.Get<IBleHostController>(); }
        }

        public virtual ISecurityManager SecurityManager { get { return Container.Get<ISecurityManager>(); } }
        public virtual IL2CapSignalling L2CapSignalling { get { return Container.Get<IL2CapSignalling>(); } }
        public virtual IGapLayer GapLayer { get { return Container.Get<IGapLayer>(); } }

        public virtual IHciLayer HciLayer { get { return Container.Get<IHciLayer>(); } }
        public virtual IAttLayer AttLayer { get { return Container.Get<IAttLayer>(); } }
        public virtual IL2CapLayer L2CapLayer { get { return Container.Get<IL2CapLayer>(); } }
        public IConnectionList ConnectionList { get { return Container.Get<IConnectionList>(); } }

        public IPerfCounterHelper PerfCounterHelper { get { return Container.Get<IPerfCounterHelper>(); } }

        public IAirLinkBusManager AirLinkBusManager { get { return Container.Get<IAirLinkBusManager>(); } }

        public virtual IEventManager EventManager { get { return Container.Get<IEventManager>(); } }

        public virtual IGattServer GattServer { get { return Container.Get<IGattServer>(); } }

        /// <summary>
        /// The order matters here: the device is attached, the options are settled and the state
        /// object is created before StandardRegistrations, which registers those instances.
        /// </summary>
        protected NibelungAbstractFactory(IDevice device, bool disposeDevice, NibelungOptions options)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            _objectId = GlobalObjectId.GetObjectId(this);
            Logger.LogLifetimeApiCall("NibelungAbstractFactory() : 0x{0:X4}", _objectId);
            NibelungGlobalCounters.Factory.Create++;

            Logger.Debug("Instantiating {0}() begin", typeof(NibelungAbstractFactory).Name);
            // A fresh random suffix per factory gives each instance its own owner id for Attach
            // and Detach on the device.
            _deviceOwnerId = "NibelungFactory_" + new Random().Next();
            Logger.Debug("Setting Device Owner Id: {0}", _deviceOwnerId);
            device.Attach(_deviceOwnerId);

            _disposeDevice = disposeDevice;
            Container = new Communication.IoC.SimpleIoC();
            // Cloning means later changes to the caller's options object are not read through this
            // factory's Options.
            options = options == null ? new NibelungOptions() : options.Clone();
            Options = options;
            _nibelungState = new NibelungState();
            DumpOptions(Options);
            StandardRegistrations(device);
            Logger.Debug("Instantiating {0}() end", GetType().Name);
        }

        /// <summary>
        /// Resolves the perf counter helper from the container and returns whether its global
        /// counters loaded.
        /// </summary>
        public virtual bool StartPerformanceCounters()
        {
            return PerfCounterHelper.LoadGlobalCounters();
        }

        /// <summary>
        /// Registers ready-made instances (device, options, state, IO wrapper, protocol, perf
        /// counters, bus manager, package reader, load balancer) and type mappings for everything
        /// else. Most entries are made available for container disposal.
        /// </summary>
        private void StandardRegistrations(IDevice device)
        {
            Container.RegisterInstance(device, makeAvailableForDispose: true);
            Container.RegisterInstance(Options, makeAvailableForDispose: true);
            Container.RegisterInstance<INibelungState>(_nibelungState, makeAvailableForDispose: true);
            var dataIo = new SynchronousDeviceIoWrapper();
            Container.RegisterInstance<IDeviceIoWrapper>(dataIo, true);

            var airlinkProtocol = new AirLinkProtocol(device);
            Container.RegisterInstance<IAirLinkProtocol>(airlinkProtocol, true);

            Container.RegisterType<IAirLink, AirLink>(makeAvailableForDispose: true);

            // The factory registers itself without disposal, so disposing the container does not
            // call back into the factory that owns it.
            Container.RegisterInstance(this as INibelungAbstractFactory, makeAvailableForDispose: false);
            Container.RegisterInstance<IPerfCounterHelper>(new PerfCounterHelper(), makeAvailableForDispose: true);
            Container.RegisterInstance<IAirLinkBusManager>(new AirLinkBusManager(device.DevicePath), makeAvailableForDispose: true);

            Container.RegisterType<ScanReportMerger>(makeAvailableForDispose: true);
            Container.RegisterType<ICommandManager, CommandManager>(makeAvailableForDispose: true);
            // One ConnectionList registration answers both interfaces. HciEvents and L2CapLayer
            // below are registered the same way under three and two types.
            Container.RegisterTypes<ConnectionList>(true, typeof(IConnectionList), typeof(IConnectionListUpdater));
            Container.RegisterType<IConnectionKeySizeProvider, ConnectionKeySizeProvider>(makeAvailableForDispose: true);

            Container.RegisterType<IGattServer, GattServer>(makeAvailableForDispose: true);
            Container.RegisterInstance<IBlePackageReader>(new BlePackageReader(), makeAvailableForDispose: true);
            Container.RegisterType<ISecurityManager, SecurityManager>(makeAvailableForDispose: true);

            Container.RegisterType<IDynamicChannelDispatcher, DynamicChannelDispatcher>(makeAvailableForDispose: true);

            Container.RegisterType<IIssuedCommandManager, IssuedCommandManager>(makeAvailableForDispose: true);
            Container.RegisterType<IEventManager, EventManager>(makeAvailableForDispose: true);
            Container.RegisterType<IWaitForL2CapResponseFactory, WaitForL2CapResponseFactory>(makeAvailableForDispose: true);
            Container.RegisterType<IAttLayer, AttLayer>(makeAvailableForDispose: true);
            Container.RegisterType<IHciLayer, HciLayer>(makeAvailableForDispose: true);
            Container.RegisterType<IGapLayer, GapLayer>(makeAvailableForDispose: true);
            Container.RegisterType<ICommunicationManager, CommunicationManager>(makeAvailableForDispose: true);
            Container.RegisterType<ICommunicator, Communicator>(makeAvailableForDispose: true);

            Container.RegisterType<IBleHostController, BleHostController>(makeAvailableForDispose: true);
            Container.RegisterType<IL2CapSignalling, L2CapSignalling>(makeAvailableForDispose: true);

            Container.RegisterType<IRemovedConnectionCache, RemovedConnectionCache>(makeAvailableForDispose: true);

            // The signalling response queue is the only type mapping here registered without
            // disposal.
            Container.RegisterType<IL2CapSignallingResponseQueue, L2CapSignallingResponseQueue>(makeAvailableForDispose: false);

            // The cache is built directly so that the same object goes both into the container and
            // into the load balancer.
            var removedConnectionCache = new RemovedConnectionCache(RemovedConnectionCacheTimeout);
            Container.RegisterInstance<IRemovedConnectionCache>(removedConnectionCache, makeAvailableForDispose: true);
            var loadBalancerAllocator = new DataLoadBalancerAllocator(-1);
            // The buffer limit for the load balancer comes from the cloned options. The allocator
            // is created inline rather than resolved.
            var loadBalancer = new DataLoadBalancer(loadBalancerAllocator, removedConnectionCache, Options.MaxNumberOfConnectionDataBuffers);
            Container.RegisterInstance<IDataLoadBalancer>(loadBalancer, makeAvailableForDispose: true);
            Container.RegisterTypes<HciEvents>(true, typeof(IHciEvents), typeof(HciEvents), typeof(IHciEventSender));
            Container.RegisterTypes<Syvonor.L2CAP.L2CapLayer>(true, typeof(IL2CapLayer), typeof(IL2CapReceiver));
            // These two factories still need their HCI and L2CAP layers, which Start sets later.
            Container.RegisterType<IControllerFactory, ControllerFactory>(true);
            Container.RegisterType<IConnectionFactory, ConnectionFactory>(true);

        }

        /// <summary>
        /// All output is skipped unless debug logging is on. The two warnings only report the
        /// NoAirLink and NoHciData feature flags.
        /// </summary>
        private static void DumpOptions(NibelungOptions options)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("\r\nNibelung Options:\r\n===============================================\r\n" + options);
                if (options.AreFeaturesEnabled(FeatureFlags.NoAirLink))
                {
                    Logger.Debug("\r\n  WARNING : Starting up in Bypass-Standard-Setup mode! AirLink and HCI Layer will not be initialized but it still usable!\r\n");
                }

                if (options.AreFeaturesEnabled(FeatureFlags.NoHciData))
                {
                    Logger.Debug("\r\n  WARNING : Starting up in No-Data mode! HCI ACL data will not be available!\r\n");
                }
            }
        }



        /// <summary>
        /// Resolving HciLayer and L2CapSignalling here creates them through the container if they
        /// are not yet built.
        /// </summary>
        public virtual void Start()
        {
            if (_started == false)
            {
                _started = true;
                Logger.Debug("Start {0}() begin", GetType().Name);
                // The setters are only reached when the registered implementations are the
                // concrete ControllerFactory and ConnectionFactory. Any other implementation is
                // left unwired.
                var cf = Container.Get<IControllerFactory>() as ControllerFactory;
                if (cf != null)
                {
                    cf.SetHciLayer(HciLayer);
                    cf.SetL2Cap(L2CapSignalling);
                }
                var cf2 = Container.Get<IConnectionFactory>() as ConnectionFactory;
                if (cf2 != null)
                {
                    cf2.SetHciLayer(HciLayer);
                }
                Container.Get<IL2CapSignalling>().Start();
                Logger.Debug("Start {0}() completed", GetType().Name);
            }
        }

        /// <summary>
        /// Factory method to create the INibelung driver intance
        /// </summary>
        /// <param name="device">Specifies the device object to use</param>
        /// <param name="disposeDevice">Set to true if this driver instance should also dispose the device object passed in.</param>
        public static INibelungAbstractFactory Create(IDevice device, bool disposeDevice)
        {
            // Passing null options makes the constructor use new default options.
            return Create(device, disposeDevice, null);
        }

        public static INibelungAbstractFactory Create(IDevice device, bool disposeDevice, NibelungOptions options)
        {
            return new NibelungAbstractFactory(device, disposeDevice, options);
        }


        #region Init DefaultBufferSimple
        /// <summary>
        /// Use this function to modify the number of buffers used for HCI buffers
        /// This is only valid until startup.
        /// </summary>
        public void SetBufferAllocationStrategy(IBufferAllocationStrategy bufferAllocationStrategy)
        {
            if (bufferAllocationStrategy == null)
                throw new ArgumentNullException("bufferAllocationStrategy");
            // The generic argument is inferred as IBufferAllocationStrategy from the parameter's
            // static type, so the instance is registered under that interface.
            Logger.Debug("Overriding Load Balancer Allocation Strategy with {0}", bufferAllocationStrategy.GetType());
            Container.RegisterInstance(bufferAllocationStrategy, makeAvailableForDispose: true);
        }
        #endregion Init DefaultBufferSimple

        /// <summary>
        /// Only the disposing path does work, and the flag makes a repeated call return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                Logger.LogLifetimeApiCall("NibelungAbstractFactory Dispose() : 0x{0:X4}", _objectId);
                NibelungGlobalCounters.Factory.Close++;
                // Components that share this state object can see the closing flag while the
                // teardown below runs.
                _nibelungState.ClosingDown = true;
                // The default indication handler is cleared before any layer is disposed.
                AttLayer.DefaultIndicationHandler = null;

                Logger.Debug("Disposing Container content");
                // Controllers are removed before the device is detached or the container is
                // disposed.
                Container.Get<IControllerFactory>().RemoveAll();
                // The null-conditional call skips Detach if the container returns no device.
                Container.Get<IDevice>()?.Detach(_deviceOwnerId);
                if (!_disposeDevice)
                {
                    // The registration is removed without disposing the device, so a device that
                    // the caller still owns is not passed to container disposal.
                    Container.RemoveRegistration<IDevice>(disposeRegisteredObject: false);
                }

                Logger.Debug("Disposing Container object");
                // Disposes the remaining registrations that were made available for disposal.
                Container.Dispose();
                Logger.Debug("=== Nibelung Closed Down ===");
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
