namespace Syvonor.Core
{
    /// <summary>
    /// How much detail an API event adds: Normal events are logged at Info, Verbose ones at Debug.
    /// </summary>
    public enum LogLevelVerbosity
    {
        Normal = 1,
        Verbose = 2
    }
}
