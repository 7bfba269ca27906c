/*
 * Maps types to stored instances or factory methods and resolves a request from an instance first,
 * then a factory, then one parent container. A new registration for a type replaces the old one
 * and normally disposes the old instance. Singleton factories run once, then replace themselves
 * with a cached instance shared by every type they were registered under. Types registered by
 * class are built by reflection through their fewest-parameter constructor whose parameters all
 * resolve. Disposal walks stored instances newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Syvonor.Logging;

namespace Syvonor.Communication.IoC
{
    public class SimpleIoC : IContainer
    {
        /// <summary>
        /// Get consults it only after local lookup fails, and only its own registrations are
        /// searched, not its parent's.
        /// </summary>
        private SimpleIoC _parent;
        private bool _disposed;

        private static ILogger Logger => LogManager.GetLogger<SimpleIoC>();

        private static void DebugInfo(string format, params object[] args)
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace(format, args);
        }

        /// <summary>
        /// TryResolve checks _instances first, so a factory here is used only while no instance is
        /// stored for the same type.
        /// </summary>
        private Dictionary<Type, Func<object>> _factoryMethods = new Dictionary<Type, Func<object>>();
        /// <summary>
        /// Several types may share one InstanceObject, which is then disposed once however many
        /// keys point to it.
        /// </summary>
        private Dictionary<Type, InstanceObject> _instances = new Dictionary<Type, InstanceObject>();

        public SimpleIoC()
        {
        }

        public SimpleIoC(SimpleIoC parent)
        {
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        }

        /// <summary>
        /// Through IContainer the flag defaults to true; called on SimpleIoC directly it must be
        /// passed, as this signature has no default.
        /// </summary>
        public void RegisterInstance<T>(T instance, bool makeAvailableForDispose) where T : class
        {
            // Remove the registration of any previous instance
            RemoveRegistration<T>(true);
            _instances[typeof(T)] = new InstanceObject(instance, makeAvailableForDispose);
        }

        public void RegisterInstance(Type type, object instance)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            // Remove the registration of any previous instance
            RemoveRegistration(type, true);
            // Always registered with disposal enabled, so it is disposed with the container or
            // when a later RegisterInstance replaces it.
            _instances[type] = new InstanceObject(instance, true);
        }

        /// <summary>
        /// All listed types share one InstanceObject with disposal on exit; dispose only decides
        /// whether replaced registrations are disposed.
        /// </summary>
        public void RegisterInstances(object instance, bool dispose, params Type[] types)
        {
            if (types == null)
            {
                throw new ArgumentNullException(nameof(types));
            }
            if (types.Length == 0)
            {
                throw new ArgumentException("No types specified", nameof(types));
            }
            var iObj = new InstanceObject(instance);
            foreach (var type in types)
            {
                // Remove the registration of any previous instance
                RemoveRegistration(type, dispose);
                _instances[type] = iObj;
            }
        }

        /// <summary>
        /// With disposeOnExit false the new instance is never disposed by the container, neither on
        /// removal nor on container disposal.
        /// </summary>
        public void RegisterInstances(object instance, bool dispose, bool disposeOnExit, params Type[] types)
        {
            if (types == null)
            {
                throw new ArgumentNullException(nameof(types));
            }
            if (types.Length == 0)
            {
                throw new ArgumentException("No types specified", nameof(types));
            }
            var iObj = new InstanceObject(instance, disposeOnExit);
            foreach (var type in types)
            {
                // Remove the registration of any previous instance
                RemoveRegistration(type, dispose);
                _instances[type] = iObj;
            }

        }

        /// <summary>
        /// Disposing a shared InstanceObject affects every other type still mapped to it: their
        /// next Get throws ObjectDisposedException, unless it was registered with disposeOnExit
        /// false.
        /// </summary>
        public void RemoveRegistration(Type type, bool dispose)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            _factoryMethods.Remove(type);
            if (_instances.TryGetValue(type, out var io))
            {
                _instances.Remove(type);
                if (dispose)
                {
                    io.DisposeInstance();
                }
            }
        }

        public void RemoveRegistration<T>(bool disposeRegisteredObject)
        {
            RemoveRegistration(typeof(T), disposeRegisteredObject);
        }

        public void RegisterType<T>(bool makeAvailableForDispose = false) where T : class
        {
            RegisterType<T, T>(makeAvailableForDispose);
        }

        /// <summary>
        /// The flag is passed on as the singleton argument: true makes the first Get cache the
        /// built object as a disposable instance, false builds a new object on every Get.
        /// </summary>
        public void RegisterType<T, TC>(bool makeAvailableForDispose = false) where T : class
            where TC : T
        {
            var factoryMethod = CreateFactoryMethodForType<T, TC>();
            RegisterFactoryMethod(factoryMethod, makeAvailableForDispose);
        }

        public void RegisterTypes<T>(bool singleton, params Type[] types) where T : class
        {
            RegisterTypes<T, T>(singleton, types);
        }

        public void RegisterFactoryMethod<T>(Func<T> factoryMethod, bool singleton) where T : class
        {
            if (factoryMethod == null)
            {
                throw new ArgumentNullException(nameof(factoryMethod));
            }
            var lazyFactoryMethod = factoryMethod;

            // The wrapper runs the factory before replacing its registration, so a factory that
            // throws stays registered and the next Get retries it.
            if (singleton)
            {
                lazyFactoryMethod = () =>
                {
                    DebugInfo("Invoking factory singleton create for type {0}", typeof(T));
                    var instance = factoryMethod();
                    // Also removes this wrapper from _factoryMethods, so later lookups hit the
                    // cached instance.
                    RemoveRegistration<T>(true);
                    _instances[typeof(T)] = new InstanceObject(instance, true);
                    return instance;
                };
            }
            RemoveRegistration(typeof(T), true);
            _factoryMethods[typeof(T)] = lazyFactoryMethod;
        }

        public void RegisterFactoryMethod(Func<object> factoryMethod, bool singleton, params Type[] types)
        {
            if (factoryMethod == null)
            {
                throw new ArgumentNullException(nameof(factoryMethod));
            }
            if (types == null)
            {
                throw new ArgumentNullException(nameof(types));
            }
            if (types.Length == 0)
            {
                throw new ArgumentException("No types specified", nameof(types));
            }
            // Copied so later changes to the caller's array cannot change which types the
            // singleton wrapper fills.
            var typesCopy = types.ToList();
            var lazyFactoryMethod = factoryMethod;

            if (singleton)
            {
                // Example: registered for IA and IB, the first Get<IA> builds one object, stores
                // one InstanceObject under both keys and drops both factories, so Get<IB> then
                // returns that same object.
                lazyFactoryMethod = () =>
                {
                    DebugInfo("Invoking factory singleton create for types [{0}]", string.Join(",", typesCopy.Select(t => t.Name)));
                    var instance = factoryMethod();
                    var instanceObject = new InstanceObject(instance, true);
                    foreach (var type in typesCopy)
                    {
                        RemoveRegistration(type, true);
                        _instances[type] = instanceObject;
                    }
                    return instance;
                };
            }

            foreach (var type in typesCopy)
            {
                RemoveRegistration(type, true);
                _factoryMethods[type] = lazyFactoryMethod;
            }
        }

        /// <summary>
        /// The parent's factories run inside the parent, so singletons they build are cached there.
        /// ActivationException is thrown when neither container resolves the type.
        /// </summary>
        public T Get<T>() where T : class
        {
            bool found;
            object result;
            // A local registration overrides the parent's; the parent is asked only when this
            // container has none.
            result = TryResolve(typeof(T), out found);
            if (found)
            {
                return (T)result;
            }
            if (_parent != null)
            {
                result = _parent.TryResolve(typeof(T), out found);
                if (found)
                {
                    return (T)result;
                }
            }
            ThrowTypeNotFoundException(typeof(T));
            return default(T);
        }

        /// <summary>
        /// Same shape as the multi-type RegisterFactoryMethod, but the object is built by
        /// reflection from TC.
        /// </summary>
        private void RegisterTypes<T, TC>(bool singleton, params Type[] types) where T : class
            where TC : T
        {
            if (types == null)
            {
                throw new ArgumentNullException(nameof(types));
            }
            if (types.Length == 0)
            {
                throw new ArgumentException("No types specified", nameof(types));
            }
            var typesCopy = types.ToList();
            var factoryMethod = CreateFactoryMethodForType<T, TC>();
            var lazyFactoryMethod = factoryMethod;
            if (singleton)
            {
                lazyFactoryMethod = () =>
                {
                    var instance = factoryMethod();
                    var instanceObject = new InstanceObject(instance, true);
                    foreach (var type in typesCopy)
                    {
                        RemoveRegistration(type, true);
                        _instances[type] = instanceObject;
                    }
                    return instance;
                };
            }
            foreach (var type in types)
            {
                RemoveRegistration(type, true);
                _factoryMethods[type] = lazyFactoryMethod;
            }
        }

        /// <summary>
        /// A public parameterless constructor is used whenever one exists; otherwise each call
        /// chooses among the public constructors at that moment.
        /// </summary>
        private Func<T> CreateFactoryMethodForType<T, TC>() where T : class
            where TC : T
        {
            var defaultConstructor = typeof(TC).GetConstructor(Type.EmptyTypes);
            if (defaultConstructor != null)
            {
                // We have a default constructor. Use it in preference
                return () =>
                {
                    DebugInfo("Invoking default constructor for type {0}", typeof(TC));
                    return (T)defaultConstructor.Invoke(new object[0]);
                };
            }
            //Use the one with the minimum number of parameters
            return () =>
            {
                // Fewest parameters are tried first and the first constructor whose parameters all
                // resolve in this container, never its parent, wins. Example: with constructors
                // (ILogger) and (ILogger, IFoo) and only ILogger registered, the one-parameter
                // constructor is used; with nothing registered, ActivationException names T.
                var instance = TryResolveType(typeof(T), typeof(TC).GetConstructors().OrderBy(c => c.GetParameters().Count()).ToArray(), out var found);
                if (!found)
                {
                    ThrowTypeNotFoundException(typeof(T));
                }
                return (T)instance;
            };
        }

        /// <summary>
        /// A disposed instance that had disposal enabled raises ObjectDisposedException instead of
        /// returning null. Invoking a singleton wrapper here also registers its instance.
        /// </summary>
        private object TryResolve(Type type, out bool found)
        {
            if (_instances.TryGetValue(type, out var instanceObject))
            {
                DebugInfo("Returning instance for type {0}", type);
                if (instanceObject.IsDisposed)
                {
                    throw new ObjectDisposedException(type.Name, "Trying to retrieve disposed instance");
                }
                found = true;
                return instanceObject.Instance;
            }
            if (_factoryMethods.TryGetValue(type, out var factoryMethod))
            {
                found = true;
                return factoryMethod();
            }

            found = false;
            return null;
        }

        private static void ThrowTypeNotFoundException(Type type)
        {
            throw new ActivationException($"Unresolvable type: {type}");
        }

        private object TryResolveType(Type type, IEnumerable<ConstructorInfo> constructors, out bool found)
        {
            foreach (var constructor in constructors)
            {
                var typeInstance = TryCreate(type, constructor, out found);
                if (found)
                {
                    return typeInstance;
                }
            }
            found = false;
            return null;
        }

        /// <summary>
        /// If a parameter fails to resolve, objects already produced for earlier ones are dropped
        /// without disposal, though singleton ones stay cached. A parameterless constructor always
        /// succeeds here.
        /// </summary>
        private object TryCreate(Type type, ConstructorInfo constructor, out bool found)
        {
            var pInfo = constructor.GetParameters();
            var pObjs = new object[pInfo.Length];
            for (var i = 0; i < pInfo.Length; i++)
            {
                var val = TryResolve(pInfo[i].ParameterType, out found);
                if (!found)
                {
                    //Could not resolve all dependencies for this type
                    return null;
                }
                pObjs[i] = val;
            }
            found = true;
            DebugInfo("Invoking constructor for {0}()", type);
            // A throwing constructor is logged with declared and actual argument types, then
            // rethrown wrapped in a new TargetInvocationException.
            try
            {
                return constructor.Invoke(pObjs);
            }
            catch (TargetInvocationException tie)
            {
                var actualParameters = string.Join(",", pObjs.Select(p => p.GetType().Name));
                var actualConstructor = string.Join(",", pInfo.Select(p => p.ParameterType.Name));
                Logger.Error(tie, $"Unable to construct type '{type.Name}' : {tie.Message}\r\nActual constructor: ({actualConstructor}), Actual call: ({actualParameters})");
                throw new TargetInvocationException($"Unable to construct type '{type.Name}'", tie);
            }
        }

        class InstanceObject
        {
            public object Instance { get; private set; }
            public int CreationOrder { get; }
            private readonly bool _disposeOnExit;
            /// <summary>
            /// Static, so creation numbers rise across all containers, not per container.
            /// </summary>
            private static int _creationCounter;
            private bool _disposed;

            /// <summary>
            /// Instances registered with disposeOnExit false never report disposed, so they stay
            /// resolvable after removal.
            /// </summary>
            public bool IsDisposed => _disposeOnExit && _disposed;

            public InstanceObject(object instance, bool disposeOnExit = true)
            {
                Instance = instance;
                CreationOrder = _creationCounter++;
                _disposeOnExit = disposeOnExit;
            }

            public void DisposeInstance()
            {
                // The flag is set before Dispose runs, so a second call through another key
                // sharing this object does nothing. Dispose exceptions are logged and swallowed;
                // the nulled Instance is never returned because TryResolve checks IsDisposed
                // first.
                if (_disposeOnExit && !_disposed)
                {
                    _disposed = true;
                    if (Instance is IDisposable disposable)
                    {
                        try
                        {
                            DebugInfo("Disposing {0} - Order: {1}", disposable.GetType().Name, CreationOrder);
                            disposable.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Exception disposing object of type {0}", Instance.GetType());
                        }
                    }
                    Instance = null;
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Runs once. Newest instances go first, so singletons cached while building an object
        /// outlive it: instances numbered 3 and 7 are disposed 7 then 3.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                // Dispose in reverse order
                foreach (var i in _instances.OrderByDescending(i => i.Value.CreationOrder))
                {
                    var io = i.Value;
                    // Entries already disposed through a shared key have a null Instance and are
                    // skipped; the container itself, if registered, is skipped so disposal does
                    // not recurse.
                    if (io.Instance != null && !io.Instance.Equals(this))
                    {
                        try
                        {
                            io.DisposeInstance();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Exception in Container disposeOnExit of type '{0}' : {1}", io.Instance.GetType(), ex.Message);
                        }
                    }
                }
                // The parent is only released, not disposed.
                _parent = null;
                _factoryMethods = null;
                _instances = null;
            }
        }
        #endregion IDisposable Support
    }
}
