using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Syvonor.CPD.Internal
{
    /// <summary>
    /// Internal-only operations not exposed in public API.
    /// </summary>
    public interface ISecurityManagerEx
    {
        /// <summary>
        /// Returns the underlying security manager implementation as T.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        T GetByType<T>() where T : class;

        /// <summary>
        /// Asks the Security Manager to try refreshing encrypted session.
        /// </summary>
        /// <param name="cancellationToken"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Task RefreshEncryptionAsync(CancellationToken cancellationToken);

    }
}
