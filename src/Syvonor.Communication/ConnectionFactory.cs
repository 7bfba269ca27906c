/*
 * Builds Connection objects that share one controller factory and one HCI layer. The controller
 * factory is given to the constructor, while the HCI layer is set afterwards through SetHciLayer,
 * so that call must come before CreateConnection.
 */
namespace Syvonor.Communication
{
    using System;
    using Base;
    using Core.Domain;
    using Domain;
    using HCI;
    using Syvonor.Logging;

    public class ConnectionFactory : IConnectionFactory
    {
        protected IControllerFactory ControllerFactory { get; }

        protected IHciLayer HciLayer { get; private set; }

        private static ILogger Logger => LogManager.GetLogger<ConnectionFactory>();

        public ConnectionFactory(IControllerFactory controllerFactory)
        {
            this.ControllerFactory = controllerFactory ?? throw new ArgumentNullException(nameof(controllerFactory));
            Logger.Debug("Instantiating {0}()", this.GetType().Name);
        }

        public virtual IConnection CreateConnection(ConnectionHandle connectionHandle,
            Address ourAddress, Address peerAddress, Address ourOtaAddress, Address peerOtaAddress, bool isHighPriority)
        {
            // If SetHciLayer has not been called, HciLayer is null and the Connection constructor
            // throws ArgumentNullException for hciLayer.
            return new Connection(connectionHandle, ourAddress, peerAddress, ourOtaAddress,
                peerOtaAddress, isHighPriority, this.HciLayer, this.ControllerFactory);
        }

        internal void SetHciLayer(IHciLayer hciLayer)
        {
            this.HciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
        }
    }
}
