/*
 * Raises an asynchronous event carrying an SmpErrorResponseException whenever one is reported.
 */
using Syvonor.Communication.Base;
using Syvonor.SMP.Exceptions.Response;

namespace Syvonor.SMP
{
    public interface ISmpErrorMessageHandler
    {
        event AsyncEventHandler<SmpErrorResponseException> SmpErrorReceived;
    }
}
