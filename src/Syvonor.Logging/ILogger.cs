/*
 * Declares the logging contract: six flags tell whether each level is enabled, and each of the six
 * levels, plus a Log method that takes the level as an argument, offers the same six call shapes.
 * Those shapes are a generic value, a message, a format message with arguments, an exception, and
 * an exception with a message, with or without arguments. The interface holds no state and
 * requires no call order.
 */
using System;

namespace Syvonor.Logging {
    public interface ILogger {

        /// <summary>
        /// Callers can test a flag before logging to skip building messages or argument arrays for
        /// a level that is off.
        /// </summary>
        bool IsTraceEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }

        /// <summary>
        /// The generic overload accepts a value of any type without the caller first converting it
        /// to a string.
        /// </summary>
        void Log<T>(LogLevel logLevel, T v);
        void Log(LogLevel logLevel, string message);
        void Log(LogLevel logLevel, string message, params object[] args);
        void Log(LogLevel logLevel, Exception ex);
        void Log(LogLevel logLevel, Exception ex, string message);
        void Log(LogLevel logLevel, Exception ex, string message, params object[] args);

        /// <summary>
        /// Each level below repeats the Log shapes, with the level given by the method name instead
        /// of an argument.
        /// </summary>
        void Trace<T>(T v);
        void Trace(string message);
        void Trace(string message, params object[] args);
        void Trace(Exception ex);
        void Trace(Exception ex, string message);
        void Trace(Exception ex, string message, params object[] args);

        void Debug<T>(T v);
        void Debug(string message);
        void Debug(string message, params object[] args);
        void Debug(Exception ex);
        void Debug(Exception ex, string message);
        void Debug(Exception ex, string message, params object[] args);

        void Info<T>(T v);
        void Info(string message);
        void Info(string message, params object[] args);
        void Info(Exception ex);
        void Info(Exception ex, string message);
        void Info(Exception ex, string message, params object[] args);

        void Warn<T>(T v);
        void Warn(string message);
        void Warn(string message, params object[] args);
        void Warn(Exception ex);
        void Warn(Exception ex, string message);
        void Warn(Exception ex, string message, params object[] args);

        void Error<T>(T v);
        void Error(string message);
        void Error(string message, params object[] args);
        void Error(Exception ex);
        void Error(Exception ex, string message);
        void Error(Exception ex, string message, params object[] args);

        void Fatal<T>(T v);
        void Fatal(string message);
        void Fatal(string message, params object[] args);
        void Fatal(Exception ex);
        void Fatal(Exception ex, string message);
        void Fatal(Exception ex, string message, params object[] args);
    }
}
