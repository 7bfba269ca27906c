/*
 * Builds and caches one controller per requested controller interface and connection handle, using
 * the layers passed to the constructor, and disposes them when their connection goes away.
 * SetHciLayer must be called before any lookup, and SetL2Cap must be called before an L2CAP
 * signalling controller is created. Building an SMP, GATT or GAP controller first fetches the
 * controllers it depends on through GetController. That nested call re-enters the same lock on the
 * same thread, which the C# lock permits. When the HCI layer reports a removed connection, every
 * cached controller for that handle is dropped from the cache and disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GAP;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.GAP;
using Syvonor.GATT;
using Syvonor.HCI;
using Syvonor.L2CAP.Signalling;
using Syvonor.Logging;
using Syvonor.SMP;

namespace Syvonor.Communication
{
    public class ControllerFactory : IControllerFactory, IDisposable
    {
        private readonly IConnectionList _connectionList;
        private readonly ISecurityManager _securityManager;
        private readonly IL2CapLayer _l2CapLayer;
        private readonly IAttLayer _attLayer;
        private readonly IDynamicChannelDispatcher _dynamicChannelDispatcher;
        /// <summary>
        /// Maps a key made of the interface name and the handle to the controller built for it;
        /// every read and write happens under _controllersLock.
        /// </summary>
        private readonly Dictionary<string, IController> _controllers;
        private readonly object _controllersLock;
        private IHciLayer _hciLayer;
        private IL2CapSignalling _l2CapSignalling;

        private static ILogger Logger => LogManager.GetLogger<ControllerFactory>();

        protected IHciLayer HciLayer
        {
            get => _hciLayer;
            // The old layer is unsubscribed before the new one is hooked, so replacing the layer
            // leaves exactly one subscription; a null value is rejected by SetHciLayer before it
            // reaches this setter.
            private set
            {
                //Nullable don't handle events.
                if (_hciLayer != null)
                    _hciLayer.OnConnectionRemoved -= HciLayer_OnConnectionRemovedAsync;

                //Set and handle events
                _hciLayer = value;
                _hciLayer.OnConnectionRemoved += HciLayer_OnConnectionRemovedAsync;
            }
        }

        public ControllerFactory(IConnectionList connectionList, ISecurityManager securityManager, IDynamicChannelDispatcher dynamicChannelDispatcher, IL2CapLayer l2CapLayer, IAttLayer attLayer)
        {
            _connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));
            _securityManager = securityManager ?? throw new ArgumentNullException(nameof(securityManager));
            _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));
            _l2CapLayer = l2CapLayer ?? throw new ArgumentNullException(nameof(l2CapLayer));
            _attLayer = attLayer ?? throw new ArgumentNullException(nameof(attLayer));
            _controllersLock = new object();
            _controllers = new Dictionary<string, IController>();
            Logger.Debug("Instantiating {0}()", GetType().Name);
        }

        internal void SetHciLayer(IHciLayer hciLayer)
        {
            HciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
        }

        internal void SetL2Cap(IL2CapSignalling l2CapSignalling)
        {
            _l2CapSignalling = l2CapSignalling ?? throw new ArgumentNullException(nameof(l2CapSignalling));
        }

        public virtual T GetController<T>(ConnectionHandle connectionHandle) where T : class, IController
        {
            if (_hciLayer == null)
                throw new InvalidOperationException("Need to set HciLayer first");

            // The key is built from T itself, so GetController<IAttController> and
            // GetController<IGattController> for the same handle get separate entries.
            var key = GetControllerKey<T>(connectionHandle);

            IController t;
            lock (_controllersLock)
            {
                // On a hit the cached instance is returned and nothing is created; the lookup and
                // the insert share one lock, so two threads asking for the same key get the same
                // instance.
                if (_controllers.TryGetValue(key, out t))
                {
                    return t as T;
                }

                var connection = GetConnection(connectionHandle);
                // CreateController may call back into GetController for dependencies, so those
                // entries are cached before this one; for a GAP controller the ATT and GATT
                // entries exist before the GAP entry is stored.
                t = CreateController<T>(connection);

                _controllers[key] = t;
            }

            return (T) t;
        }

        /// <summary>
        /// Behaves like GetController, except that an unknown handle returns null and caches
        /// nothing instead of throwing; it still throws when the HCI layer has not been set.
        /// </summary>
        public virtual T GetControllerNoThrow<T>(ConnectionHandle connectionHandle) where T : class, IController
        {
            if (_hciLayer == null)
                throw new InvalidOperationException("Need to set HciLayer first");

            var key = GetControllerKey<T>(connectionHandle);

            IController t;
            lock (_controllersLock)
            {
                if (_controllers.TryGetValue(key, out t))
                {
                    return t as T;
                }

                var connection = GetConnectionNoThrow(connectionHandle);
                if (connection == null)
                {
                    return default(T);
                }
                t = CreateController<T>(connection);

                _controllers[key] = t;
            }

            return (T) t;
        }


        public void RemoveControllersByHandle(ConnectionHandle connectionHandle)
        {
            //Get all the keys associated with this Connection Handle
            var connectionHandleWildcardKey = GetControllerSuffix(connectionHandle);
            var removeList = new List<IController>();

            lock (_controllersLock)
            {
                // Keys end with "@handle|", and the closing bar stops a short handle from matching
                // a longer one: with handles 1 and 12, "@1|" is not found inside
                // "IAttController@12|".
                var keyList = _controllers.Keys.Where(k => k.IndexOf(connectionHandleWildcardKey, StringComparison.Ordinal) != -1).ToList();
                if (keyList.Any())
                {
                    foreach (var key in keyList)
                    {
                        var removed = _controllers[key];
                        removeList.Add(removed);
                        _controllers.Remove(key);
                    }
                }
                else
                {
                    Logger.Debug("No keys to remove for Connection Handle {0}", connectionHandle);
                }
            }

            // Disposal runs after the lock is released, so a controller's Dispose never runs while
            // the cache lock is held.
            foreach (var controller in removeList)
            {
                DisposeController(controller);
            }
        }

        public void RemoveAll()
        {
            var removeList = new List<IController>();
            lock (_controllersLock)
            {
                // The cache is copied and cleared in one locked step, so a controller created
                // after this point is not disposed by this call.
                removeList = _controllers.Values.ToList();
                _controllers.Clear();
            }

            foreach (var controller in removeList)
            {
                DisposeController(controller);
            }
        }

        /// <summary>
        /// T is matched against exact interface types, so asking for a concrete class or any other
        /// interface ends in the InvalidOperationException at the end. The dependencies are SMP on
        /// HCI, GATT on ATT, and GAP on both ATT and GATT.
        /// </summary>
        protected virtual T CreateController<T>(IConnection connection) where T : class, IController
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            //AttController
            if (typeof(T) == typeof(IAttController))
                return new AttController(connection, _attLayer) as T;
            if (typeof(T) == typeof(IHciController))
                return new HciController(connection, _hciLayer) as T;
            if (typeof(T) == typeof(IL2CapSignallingController))
                return new L2CapSignallingController(connection, _l2CapLayer, _l2CapSignalling, _dynamicChannelDispatcher) as T;
            if (typeof(T) == typeof(ISmpController))
            {
                var hci = GetController<IHciController>(connection.ConnectionHandle);
                return new SmpController(connection, hci, _securityManager) as T;
            }

            if (typeof(T) == typeof(IGattController))
            {
                var att = GetController<IAttController>(connection.ConnectionHandle);
                var entityFactory = GetEntityFactory(connection.ConnectionHandle, att);
                return new GattController(connection, att, entityFactory) as T;
            }

            if (typeof(T) == typeof(IGapController))
            {
                var att = GetController<IAttController>(connection.ConnectionHandle);
                var gatt = GetController<IGattController>(connection.ConnectionHandle);
                return new GapController(connection, att, gatt) as T;
            }

            throw new InvalidOperationException("Unknown controller type: " + typeof(T).Name);
        }

        /// <summary>
        /// A hook for subclasses; the default ignores both arguments and gives each GATT controller
        /// its own new GattEntityFactory.
        /// </summary>
        protected virtual IGattEntityFactory GetEntityFactory(ConnectionHandle connectionHandle, IAttController attController)
        {
            return new GattEntityFactory();
        }

        private IConnection GetConnection(ConnectionHandle connectionHandle)
        {
            var connection = _connectionList.TryGetConnection(connectionHandle);
            if (connection == null)
            {
                var message = $"Factory: Cannot find Connection for Connection Handle: {connectionHandle}";
                Logger.Error(message);
                throw new InvalidOperationException(message);
            }

            return connection;
        }

        private IConnection GetConnectionNoThrow(ConnectionHandle connectionHandle)
        {
            return _connectionList.TryGetConnection(connectionHandle);
        }

        /// <summary>
        /// Every exception from the cast or from Dispose is logged and swallowed, so one failing
        /// controller does not stop the rest of a removal loop.
        /// </summary>
        private static void DisposeController(IController controller)
        {
            try
            {
                ((IDisposable) controller).Dispose();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error disposing controller of type {0} : {1}", controller.GetType().Name, e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetControllerKey<T>(ConnectionHandle connectionHandle)
        {
            // For example, if the handle prints as 5, IAttController gives the key
            // "IAttController@5|".
            return typeof(T).Name + GetControllerSuffix(connectionHandle);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetControllerSuffix(ConnectionHandle connectionHandle)
        {
            return "@" + connectionHandle + "|";
        }

        #region Event Handlers

        /// <summary>
        /// Removal is done synchronously inside the handler, so the task it returns is already
        /// completed.
        /// </summary>
        private Task HciLayer_OnConnectionRemovedAsync(object sender, ConnectionRemovedEventArgs e, CancellationToken cancellationToken)
        {
            Logger.Debug("OnConnectionRemoved: Removing cached Controller for Connection Handle: {0}", e.ConnectionHandle);
            RemoveControllersByHandle(e.ConnectionHandle);
            return Task.CompletedTask;
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //Unhandle
                if (_hciLayer != null)
                    _hciLayer.OnConnectionRemoved -= HciLayer_OnConnectionRemovedAsync;

                RemoveAll();
            }
        }

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
