using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.CPD
{
    /// <summary>
    /// Percentage runs from 0 to 100; statusCode is reported alongside it to show the stage of the
    /// update.
    /// </summary>
    public delegate Task UpdateProgressCallbackAsync(int percentage, int statusCode, CancellationToken cancellationToken);

    public interface IFirmware
    {
        /// <summary>
        /// Compares the package with the running firmware; true means the package is newer or
        /// otherwise needed.
        /// </summary>
        bool ShouldUpdateTo(string updFilename);

        /// <summary>
        /// Same check as the file overload, but on the manifest bytes rather than a file path.
        /// </summary>
        bool ShouldUpdateTo(byte[] updManifest);

        /// <summary>
        /// Does the update
        /// </summary>
        /// <param name="updFilename"></param>
        /// <param name="updateCallback">(percentage, statusCode, cancellationToken)</param>
        /// <param name="cancellationToken">attempts to cancel</param>
        /// <returns></returns>
        Task DoUpdateAsync(string updFilename, UpdateProgressCallbackAsync updateCallback = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Does the update using an update package
        /// </summary>
        /// <param name="updContent"></param>
        /// <param name="updateCallback">(percentage, statusCode, cancellationToken)</param>
        /// <param name="cancellationToken">attempts to cancel</param>
        /// <returns></returns>
        Task DoUpdateAsync(byte[] updContent, UpdateProgressCallbackAsync updateCallback, CancellationToken cancellationToken);
    }
}
