/*
 * Six severities numbered 0 to 5, rising from Trace to Fatal.
 */
namespace Syvonor.Logging {
    public enum LogLevel {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5,
    }
}
