/*
 * Marks the response that cancels queued prepared writes; it carries no data beyond its type.
 */
namespace Syvonor.Communication.Base.ATT.Response
{
    public class CancelPrepareWriteResponse : SimpleResponse
    {
    }
}
