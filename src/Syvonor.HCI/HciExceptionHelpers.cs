/*
 * Builds an HCI failure message from the command name, " : " and the formatted details, writes it
 * to the given logger, and then throws the matching HCI exception type. Every public method ends
 * by throwing, so control never returns to the caller. The status variant chooses the log level
 * from the opcode and status rather than always logging an error.
 */
using Syvonor.Communication.Base.HCI;
using Syvonor.Core.Domain;
using Syvonor.HCI.Exceptions;
using Syvonor.Logging;

namespace Syvonor.HCI;

public static class HciExceptionHelpers
{
    public static void LogThrowHciCommandException(ILogger logger, string command, CommandOpcode opcode, string format, 
        params object[] args)
    {
        var error = GetLogError(logger, true, command, format, args);
        throw new HciCommandException(opcode, error);
    }

    public static void LogThrowHciCommandStatusException(ILogger logger, string command, CommandOpcode opcode, HciErrorCode status,  
        bool logStackTrace, string format, params object[] args)
    {
        // The message is formatted here without logging, because the log level is chosen below
        // from the opcode and status.
        var error = logStackTrace ? GetLogError(logger, false, command, format, args) : (command + " : " + string.Format(format, args));
        
        if (IsReadRemoveVersionConnectError(opcode, status))
        {
            // A tolerated connection timeout while reading remote version info is logged only as a
            // warning.
            logger.Warn(error);
        }
        else if (!IsLmpCollisionDetectionError(status))
        {
            // A link-layer response timeout reaches this branch and is not logged at all; every
            // other status is logged as an error.
            logger.Error(error);
        }
        throw new HciCommandStatusException(opcode, status, error);
    }


    public static void LogThrowHciCommandTimeoutException(ILogger logger, string command, CommandOpcode opcode, string format, 
        params object[] args)
    {
        var error = GetLogError(logger, true, command, format, args);
        logger.Error(error);
        throw new HciTimeoutException(opcode, error);
    }
    
    public static void LogThrowHciInvalidOperationException(ILogger logger, string command, string format, 
        params object[] args)
    {
        var error = GetLogError(logger, true, command, format, args);
        logger.Error(error);
        throw new Exceptions.HciInvalidOperationException(error);
    }

    public static void LogThrowHciUnknownHandleException(ILogger logger, string command, string format,
        params object[] args)
    {
        var error = GetLogError(logger, true, command, format, args);
        logger.Error(error);
        throw new HciUnknownHandleException(error);        
    }

    private static bool IsLmpCollisionDetectionError(HciErrorCode status) => status == HciErrorCode.Lmp_Ll_ResponseTimeout;

    private static bool IsReadRemoveVersionConnectError(CommandOpcode opcode, HciErrorCode status) =>
        opcode == CommandOpcode.ReadRemoteVersionInfo && status == HciErrorCode.ConnectionToleratedTimeoutExpired;

    /// <summary>
    /// If the format string is malformed, string.Format throws a FormatException before any HCI
    /// exception is raised.
    /// </summary>
    private static string GetLogError(ILogger logger, bool logError, string command, string format, object[] args)
    {
        // For example, command "Reset" with format "code {0}" and argument 5 gives "Reset : code
        // 5".
        var error = command + " : " + string.Format(format, args);
        if (logError)
        {
            logger.Error(error);
        }
        return error;
    }        
}
