/*
 * Marks the response to an Execute Write request; it carries no data beyond its type.
 */
namespace Syvonor.Communication.Base.ATT.Response
{
    public class ExecuteWriteResponse : SimpleResponse
    {
    }
}
