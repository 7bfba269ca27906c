namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// Common base for decoded ATT responses, used as the constraint on command results.
    /// </summary>
    public abstract class AttResponseBase
    {
        protected AttResponseBase()
        {
        }
    }
}
