using Syvonor.Communication.Base.ATT;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.GATT
{
    /// <summary>
    /// Delegate used for server initiated commands
    /// </summary>
    /// <param name="changeArgs">Type of change</param>
    /// <param name="cancellationToken">Allows for operation to be cancelled.</param>
    /// <returns></returns>
    public delegate Task ServerInitiatedCallback(ServerValueEventArgs changeArgs, CancellationToken cancellationToken);
}
