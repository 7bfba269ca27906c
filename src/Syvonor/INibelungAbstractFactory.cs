using System;
using Syvonor.Communication;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.GAP;
using Syvonor.HCI;
using Syvonor.Communication.IoC;
using Syvonor.HCI.Manager.Event;
using Syvonor.HCI.Manager.LoadBalancer;
using Syvonor.L2CAP.Signalling;
using Syvonor.NoahLink;
using Syvonor.SMP;

namespace Syvonor
{
    /// <summary>
    /// Top-level entry point that exposes each layer of the BLE host stack together with the shared
    /// container and options.
    /// </summary>
    public interface INibelungAbstractFactory : IDisposable
    {
        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>The options.</value>
        NibelungOptions Options { get; }

        /// <summary>
        /// Gets the container.
        /// </summary>
        /// <value>The container.</value>
        IContainer Container { get; }

        /// <summary>
        /// Gets the ble device
        /// </summary>
        /// <value>The device.</value>
        IDevice Device { get; }

        /// <summary>
        /// Gets the controller.
        /// </summary>
        /// <value>The controller.</value>
        IBleHostController Controller { get; }

        /// <summary>
        /// Gets the security manager.
        /// </summary>
        /// <value>The security manager.</value>
        ISecurityManager SecurityManager { get; }


        /// <summary>
        /// Gets the signalling layer.
        /// </summary>
        /// <value>The signalling layer.</value>
        IL2CapSignalling L2CapSignalling { get; }

        /// <summary>
        /// Gets the gap layer.
        /// </summary>
        /// <value>The gap layer.</value>
        IGapLayer GapLayer { get; }

        /// <summary>
        /// Gets the HCI layer.
        /// </summary>
        /// <value>The HCI layer.</value>
        IHciLayer HciLayer { get; }

        /// <summary>
        /// Gets the att layer.
        /// </summary>
        /// <value>The att layer.</value>
        IAttLayer AttLayer { get; }

        /// <summary>
        /// Gets the l2 cap layer.
        /// </summary>
        /// <value>The l2 cap layer.</value>
        IL2CapLayer L2CapLayer { get; }

        /// <summary>
        /// Gets the connection list.
        /// </summary>
        /// <value>The connection list.</value>
        IConnectionList ConnectionList { get; }

        /// <summary>
        /// Gets the perf counter helper.
        /// </summary>
        /// <value>The perf counter helper.</value>
        IPerfCounterHelper PerfCounterHelper { get; }

        /// <summary>
        /// Gets the AirLinkBus manager.
        /// </summary>
        IAirLinkBusManager AirLinkBusManager { get; }

        /// <summary>
        /// Gets the event manager.
        /// </summary>
        /// <value>The event manager.</value>
        IEventManager EventManager { get; }

       

        /// <summary>
        /// Gets the GATT server.
        /// </summary>
        /// <value>The GATT server.</value>
        IGattServer GattServer { get; }

        /// <summary>
        /// Perfs the counter start.
        /// </summary>
        bool StartPerformanceCounters();

        /// <summary>
        /// Sets the buffer allocation strategy.
        /// </summary>
        /// <param name="bufferAllocationStrategy">The buffer allocation strategy.</param>
        void SetBufferAllocationStrategy(IBufferAllocationStrategy bufferAllocationStrategy);

        /// <summary>
        /// Starts the stack after the layers and services have been set up.
        /// </summary>
        void Start();
    }
}
