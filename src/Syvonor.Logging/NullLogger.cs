/*
 * Implements ILogger as a logger that records nothing: every enabled flag reports false and every
 * logging overload has an empty body. All members are virtual, so a subclass can override only the
 * levels or overloads it needs and stay silent for the rest.
 */
using System;

namespace Syvonor.Logging {
    public class NullLogger : ILogger {

        /// <summary>
        /// Returning false lets callers that check the flag first skip building the message. This
        /// matters because the caller evaluates the arguments and any params array before the call,
        /// even though the body ignores them.
        /// </summary>
        public virtual bool IsTraceEnabled {
            get {
                return false;
            }
        }
        public virtual bool IsDebugEnabled {
            get {
                return false;
            }
        }
        public virtual bool IsInfoEnabled {
            get {
                return false;
            }
        }
        public virtual bool IsWarnEnabled {
            get {
                return false;
            }
        }
        public virtual bool IsErrorEnabled {
            get {
                return false;
            }
        }
        public virtual bool IsFatalEnabled {
            get {
                return false;
            }
        }

        /// <summary>
        /// Each overload ignores its level, value, message, exception and arguments; nothing is
        /// formatted, so a null or malformed format string raises no error here.
        /// </summary>
        public virtual void Log<T>(LogLevel logLevel, T v) {

        }
        public virtual void Log(LogLevel logLevel, string v) {

        }
        public virtual void Log(LogLevel logLevel, string v, params object[] args) {

        }
        public virtual void Log(LogLevel logLevel, Exception ex) {

        }
        public virtual void Log(LogLevel logLevel, Exception ex, string v) {

        }
        /// <summary>
        /// A subclass that overrides a method to log should also override the matching Is*Enabled
        /// flag, or callers that check the flag first will still skip the call.
        /// </summary>
        public virtual void Log(LogLevel logLevel, Exception ex, string v, params object[] args) {

        }

        /// <summary>
        /// The per-level methods below follow the same pattern and do not forward to Log, so
        /// overriding Log alone leaves Trace through Fatal silent.
        /// </summary>
        public virtual void Trace<T>(T v) {

        }
        public virtual void Trace(string v) {

        }
        public virtual void Trace(string v, params object[] args) {

        }
        public virtual void Trace(Exception ex) {

        }
        public virtual void Trace(Exception ex, string v) {

        }
        public virtual void Trace(Exception ex, string v, params object[] args) {

        }

        public virtual void Debug<T>(T v) {

        }
        public virtual void Debug(string v) {

        }
        public virtual void Debug(string v, params object[] args) {

        }
        public virtual void Debug(Exception ex) {

        }
        public virtual void Debug(Exception ex, string v) {

        }
        public virtual void Debug(Exception ex, string v, params object[] args) {

        }

        public virtual void Info<T>(T v) {

        }
        public virtual void Info(string v) {

        }
        public virtual void Info(string v, params object[] args) {

        }
        public virtual void Info(Exception ex) {

        }
        public virtual void Info(Exception ex, string v) {

        }
        public virtual void Info(Exception ex, string v, params object[] args) {

        }

        public virtual void Warn<T>(T v) {

        }
        public virtual void Warn(string v) {

        }
        public virtual void Warn(string v, params object[] args) {

        }
        public virtual void Warn(Exception ex) {

        }
        public virtual void Warn(Exception ex, string v) {

        }
        public virtual void Warn(Exception ex, string v, params object[] args) {

        }

        public virtual void Error<T>(T v) {

        }
        public virtual void Error(string v) {

        }
        public virtual void Error(string v, params object[] args) {

        }
        public virtual void Error(Exception ex) {

        }
        public virtual void Error(Exception ex, string v) {

        }
        public virtual void Error(Exception ex, string v, params object[] args) {

        }

        /// <summary>
        /// Fatal calls are dropped like the rest; nothing is thrown or stopped, and control returns
        /// straight to the caller.
        /// </summary>
        public virtual void Fatal<T>(T v) {

        }
        public virtual void Fatal(string v) {

        }
        public virtual void Fatal(string v, params object[] args) {

        }
        public virtual void Fatal(Exception ex) {

        }
        public virtual void Fatal(Exception ex, string v) {

        }
        public virtual void Fatal(Exception ex, string v, params object[] args) {

        }
    }
}
