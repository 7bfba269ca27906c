/*
 * Async callback run per flash chunk to report read or write progress.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.NoahLink
{
    public delegate Task ReadWriteFlashProgressCallback(int address, int chunkSize, int chunkCounter, CancellationToken cancellationToken);
}
