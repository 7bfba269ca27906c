/*
 * Abstract base for every item the GATT server thread's queue accepts.
 */
namespace Syvonor.Communication.Base.GATT.Server
{
    internal abstract class IncomingEvent
    {
        protected IncomingEvent()
        {
        }
    }
}
