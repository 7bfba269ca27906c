/*
 * Callback type taking one IConnection and returning nothing.
 */
using Syvonor.Communication.Base;

namespace Syvonor.HCI
{
    public delegate void ConnectionPrepare(IConnection connection);
}
