/*
 * Adapts an NLog logger to the project's ILogger interface: each level check and each Log, Trace,
 * Debug, Info, Warn, Error and Fatal overload forwards its arguments unchanged to the wrapped
 * NLog.Logger held in one readonly field. The only translation done here is in MapLogLevel, which
 * turns the project's LogLevel into NLog's level for the Log overloads. The level-named methods
 * call NLog's matching method directly and skip the mapping. NLogLoggerFactory in this document
 * builds instances, choosing the NLog logger's name.
 */
using System;

namespace Syvonor.Logging
{
    public class NLogLogger : ILogger
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so which events are kept and where they
        /// go depends on NLog's configuration for this logger, not on this class.
        /// </summary>
        private readonly NLog.Logger _logger;

        public NLogLogger(NLog.Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each flag is read from the NLog logger on every access rather than stored here, so a
        /// caller checking it before building a costly message sees the current configuration.
        /// </summary>
        public bool IsTraceEnabled => _logger.IsTraceEnabled;
        public bool IsDebugEnabled => _logger.IsDebugEnabled;
        public bool IsInfoEnabled => _logger.IsInfoEnabled;
        public bool IsWarnEnabled => _logger.IsWarnEnabled;
        public bool IsErrorEnabled => _logger.IsErrorEnabled;
        public bool IsFatalEnabled => _logger.IsFatalEnabled;

        /// <summary>
        /// Translates the project's level to NLog's one to one, e.g. LogLevel.Warn becomes
        /// NLog.LogLevel.Warn; only the Log overloads use it.
        /// </summary>
        private static NLog.LogLevel MapLogLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    return NLog.LogLevel.Trace;
                case LogLevel.Debug:
                    return NLog.LogLevel.Debug;
                case LogLevel.Info:
                    return NLog.LogLevel.Info;
                case LogLevel.Warn:
                    return NLog.LogLevel.Warn;
                case LogLevel.Error:
                    return NLog.LogLevel.Error;
                case LogLevel.Fatal:
                    return NLog.LogLevel.Fatal;
                // A value outside the six named levels, such as one cast from an integer, throws
                // ArgumentOutOfRangeException before anything is passed to NLog.
                default:
                    throw new ArgumentOutOfRangeException(nameof(level));
            }
        }

        /// <summary>
        /// Hands the value to NLog to be rendered; a plain string argument binds to the non-generic
        /// Log(LogLevel, string) instead, because C# prefers the non-generic match.
        /// </summary>
        public void Log<T>(LogLevel logLevel, T v)
        {
            _logger.Log(MapLogLevel(logLevel),v);
        }

        public void Log(LogLevel logLevel, string v)
        {
            _logger.Log(MapLogLevel(logLevel),v);
        }

        /// <summary>
        /// The message acts as a template whose placeholders are filled from args, e.g. "{0} items"
        /// with 3 renders as "3 items".
        /// </summary>
        public void Log(LogLevel logLevel, string v, params object[] args)
        {
            _logger.Log(MapLogLevel(logLevel),v, args);
        }

        /// <summary>
        /// Exception overloads pass the exception itself so NLog can attach it to the event; the
        /// level still goes through MapLogLevel and can throw.
        /// </summary>
        public void Log(LogLevel logLevel, Exception ex)
        {
            _logger.Log(MapLogLevel(logLevel),ex);
        }

        public void Log(LogLevel logLevel, Exception ex, string v)
        {
            _logger.Log(MapLogLevel(logLevel),ex, v);
        }

        public void Log(LogLevel logLevel, Exception ex, string v, params object[] args)
        {
            _logger.Log(MapLogLevel(logLevel), ex, v, args);
        }

        /// <summary>
        /// From here down, each level-named method calls the NLog method of the same level
        /// directly, with the same argument shapes as the Log overloads but no level mapping and no
        /// out-of-range exception.
        /// </summary>
        public void Trace<T>(T v)
        {
            _logger.Trace(v);
        }

        public void Trace(string v)
        {
            _logger.Trace(v);
        }

        public void Trace(string v, params object[] args)
        {
            _logger.Trace(v,args);
        }

        public void Trace(Exception ex)
        {
            _logger.Trace(ex);
        }

        public void Trace(Exception ex, string v)
        {
            _logger.Trace(ex,v);
        }

        public void Trace(Exception ex, string v, params object[] args)
        {
            _logger.Trace(ex,v,args);
        }

        public void Debug<T>(T v)
        {
            _logger.Debug(v);
        }

        public void Debug(string v)
        {
            _logger.Debug(v);
        }

        public void Debug(string v, params object[] args)
        {
            _logger.Debug(v,args);
        }

        public void Debug(Exception ex)
        {
            _logger.Debug(ex);
        }

        public void Debug(Exception ex, string v)
        {
            _logger.Debug(ex,v);
        }

        public void Debug(Exception ex, string v, params object[] args)
        {
            _logger.Debug(ex,v,args);
        }

        public void Info<T>(T v)
        {
            _logger.Info(v);
        }

        public void Info(string v)
        {
            _logger.Info(v);
        }

        public void Info(string v, params object[] args)
        {
            _logger.Info(v,args);
        }

        public void Info(Exception ex)
        {
            _logger.Info(ex);
        }

        public void Info(Exception ex, string v)
        {
            _logger.Info(ex,v);
        }

        public void Info(Exception ex, string v, params object[] args)
        {
            _logger.Info(ex,v,args);
        }

        public void Warn<T>(T v)
        {
            _logger.Warn(v);
        }

        public void Warn(string v)
        {
            _logger.Warn(v);
        }

        public void Warn(string v, params object[] args)
        {
            _logger.Warn(v,args);
        }

        public void Warn(Exception ex)
        {
            _logger.Warn(ex);
        }

        public void Warn(Exception ex, string v)
        {
            _logger.Warn(ex,v);
        }

        public void Warn(Exception ex, string v, params object[] args)
        {
            _logger.Warn(ex,v,args);
        }

        public void Error<T>(T v)
        {
            _logger.Error(v);
        }

        public void Error(string v)
        {
            _logger.Error(v);
        }

        public void Error(string v, params object[] args)
        {
            _logger.Error(v,args);
        }

        public void Error(Exception ex)
        {
            _logger.Error(ex);
        }

        public void Error(Exception ex, string v)
        {
            _logger.Error(ex,v);
        }

        public void Error(Exception ex, string v, params object[] args)
        {
            _logger.Error(ex,v,args);
        }

        public void Fatal<T>(T v)
        {
            _logger.Fatal(v);
        }

        public void Fatal(string v)
        {
            _logger.Fatal(v);
        }

        public void Fatal(string v, params object[] args)
        {
            _logger.Fatal(v,args);
        }

        public void Fatal(Exception ex)
        {
            _logger.Fatal(ex);
        }

        public void Fatal(Exception ex, string v)
        {
            _logger.Fatal(ex,v);
        }

        /// <summary>
        /// Combines an exception with a formatted message at Fatal, the highest of the six levels.
        /// </summary>
        public void Fatal(Exception ex, string v, params object[] args)
        {
            _logger.Fatal(ex,v,args);
        }
    }
}
