namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// Base for responses that carry nothing but their opcode.
    /// </summary>
    public abstract class SimpleResponse : AttResponseBase
    {
    }
}
