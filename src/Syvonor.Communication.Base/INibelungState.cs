namespace Syvonor.Communication.Base
{
    /// <summary>
    /// State shared by the parts of one stack instance.
    /// </summary>
    public interface INibelungState
    {
        /// <summary>
        /// Set while the stack shuts down.
        /// </summary>
        bool ClosingDown { get; set; }
    }
}
