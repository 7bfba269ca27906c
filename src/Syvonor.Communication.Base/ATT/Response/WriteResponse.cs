/*
 * Marks the response to a Write request; it carries no data beyond its type.
 */
namespace Syvonor.Communication.Base.ATT.Response
{
    public class WriteResponse : SimpleResponse
    {
    }
}
