using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base
{
    /// <summary>
    /// Event handler that returns a task, so the raiser can await its subscribers (see
    /// <see cref="EventHelpers"/>).
    /// </summary>
    public delegate Task AsyncEventHandler<T>(object sender, T e, CancellationToken cancellationToken);

    /// <summary>
    /// Event handler without event data; subscribers receive EventArgs.Empty.
    /// </summary>
    public delegate Task AsyncEventHandler(object sender, EventArgs e, CancellationToken cancellationToken);
}
