/*
 * Declares a disposable type-keyed container: registrations map a type to an object or a factory,
 * can be replaced or removed with optional disposal, and Get resolves them.
 */
using System;

namespace Syvonor.Communication.IoC
{
    /// <summary>
    /// For resolving object references.
    /// </summary>
    public interface IContainer : IDisposable
    {
        /// <summary>
        /// Registers a single instance under T. Instances with makeAvailableForDispose are disposed
        /// along with the container.
        /// </summary>
        void RegisterInstance<T>(T instance, bool makeAvailableForDispose = true) where T : class;
        void RegisterInstance(Type type, object instance);
        void RegisterInstances(object instance, bool dispose, params Type[] types);
        void RegisterInstances(object instance, bool dispose, bool disposeOnExit, params Type[] types);
        void RemoveRegistration<T>(bool disposeRegisteredObject);
        void RemoveRegistration(Type type, bool dispose);
        /// <summary>
        /// With singleton true, one object is produced and reused for later requests.
        /// </summary>
        void RegisterFactoryMethod<T>(Func<T> factoryMethod, bool singleton = false) where T : class;
        void RegisterFactoryMethod(Func<object> factoryMethod, bool singleton, params Type[] types);
        void RegisterType<T>(bool makeAvailableForDispose = false) where T : class;
        /// <summary>
        /// TC is the concrete class built when T is requested.
        /// </summary>
        void RegisterType<T, TC>(bool makeAvailableForDispose = false) where T : class where TC : T;
        void RegisterTypes<T>(bool singleton, params Type[] types) where T : class;
        T Get<T>() where T : class;
    }
}
