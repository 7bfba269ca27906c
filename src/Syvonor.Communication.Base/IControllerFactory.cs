using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Creates and caches the controllers of each connection.
    /// </summary>
    public interface IControllerFactory
    {
        /// <summary>
        /// Throws when no connection exists for the handle.
        /// </summary>
        T GetController<T>(ConnectionHandle connectionHandle) where T : class, IController;

        /// <summary>
        /// Returns null when no connection exists for the handle.
        /// </summary>
        T GetControllerNoThrow<T>(ConnectionHandle connectionHandle) where T : class, IController;

        void RemoveControllersByHandle(ConnectionHandle connectionHandle);

        void RemoveAll();
    }
}
