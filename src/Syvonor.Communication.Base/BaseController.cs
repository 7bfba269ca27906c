/*
 * Serves as the base for per-connection controllers, holding the connection info and a logger and
 * giving subclasses log helpers for each level. The constructor validates its inputs and builds a
 * log prefix and a ToString text once, from the peer address bytes and the connection handle. Each
 * ControllerLog method checks its level first and only then prepends the prefix to the format, so
 * a disabled level costs no string work.
 */
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base
{
	public abstract class BaseController
	{
		private readonly ILogger _logger;

		protected IConnectionInfo ConnectionInfo { get; }
		/// <summary>
		/// Read through ConnectionInfo on each access rather than stored here.
		/// </summary>
		public ConnectionHandle ConnectionHandle { get => ConnectionInfo.ConnectionHandle; }

		private readonly string _logPrefix;
		private readonly string _toString;

		private const string PrefixFormat = "(#ADDRESS#, #HANDLE#): ";
		private const string DefaultToStringFormat = "#CONTROLLER# #ADDRESS#, Connection Handle: ConnectionHandle #HANDLE#";

		protected BaseController(ILogger logger, IConnectionInfo connectionInfo)
		{
			if (connectionInfo == null)
			{
				throw new ArgumentNullException(nameof(connectionInfo));
			}

			// A null peer address is rejected here because the prefix below is built from it.
			if (connectionInfo.PeerAddress == null)
			{
				throw new ArgumentException("Missing address", nameof(connectionInfo));
			}

			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			ConnectionInfo = connectionInfo;

			// Both strings are computed once at construction, so the logged address and handle are
			// the ones present at that moment. Example: an address string A and handle 7 give the
			// prefix "(A, 7): ".
			var addressString = ((AddressWithoutType)ConnectionInfo.PeerAddress).AddressBytesAsString();
			var connectionHandleString = ConnectionInfo.ConnectionHandle.ToString();

			_logPrefix = PrefixFormat.Replace("#ADDRESS#", addressString).Replace("#HANDLE#", connectionHandleString);
			_toString = DefaultToStringFormat.Replace("#ADDRESS#", addressString).Replace("#HANDLE#", connectionHandleString).Replace("CONTROLLER", GetType().Name);
		}

		/// <summary>
		/// Lets subclasses skip building costly log arguments when debug output is off.
		/// </summary>
		protected bool IsControllerDebugEnabled => _logger.IsDebugEnabled;

		/// <summary>
		/// API calls go through ApiLoggingHelpers with this logger and no connection prefix, and no
		/// level check is made here.
		/// </summary>
		protected void LogApiCall(string format, params object[] args)
		{
			ApiLoggingHelpers.LogApiCall(_logger, format, args);
		}

		protected void LogApiCall(string message)
		{
			ApiLoggingHelpers.LogApiCall(_logger, message);
		}

		protected void ControllerLogTrace(string format, params object[] args)
		{
			if (_logger.IsTraceEnabled)
			{
				// The prefix is joined to the format string, not to the arguments, so placeholders
				// in the format still count from {0}.
				_logger.Trace(_logPrefix + format, args);
			}
		}

		protected void ControllerLogTrace(Exception exception, string format, params object[] args)
		{
			if (_logger.IsTraceEnabled)
			{
				_logger.Trace(exception, _logPrefix + format, args);
			}
		}

		protected void ControllerLogDebug(string message)
		{
			if (_logger.IsDebugEnabled)
			{
				_logger.Debug(_logPrefix + message);
			}
		}

		protected void ControllerLogDebug(string format, params object[] args)
		{
			if (_logger.IsDebugEnabled)
			{
				_logger.Debug(_logPrefix + format, args);
			}
		}

		protected void ControllerLogDebug(Exception exception, string format, params object[] args)
		{
			if (_logger.IsDebugEnabled)
			{
				_logger.Debug(exception, _logPrefix + format, args);
			}
		}

		protected void ControllerLogInfo(string format, params object[] args)
		{
			if (_logger.IsInfoEnabled)
			{
				_logger.Info(_logPrefix + format, args);
			}
		}

		protected void ControllerLogInfo(Exception exception, string format, params object[] args)
		{
			if (_logger.IsInfoEnabled)
			{
				_logger.Info(exception, _logPrefix + format, args);
			}
		}

		protected void ControllerLogWarn(string format, params object[] args)
		{
			if (_logger.IsWarnEnabled)
			{
				_logger.Warn(_logPrefix + format, args);
			}
		}

		protected void ControllerLogWarn(Exception exception, string format, params object[] args)
		{
			if (_logger.IsWarnEnabled)
			{
				_logger.Warn(exception, _logPrefix + format, args);
			}
		}

		protected void ControllerLogError(string format, params object[] args)
		{
			if (_logger.IsErrorEnabled)
			{
				_logger.Error(_logPrefix + format, args);
			}
		}

		protected void ControllerLogError(Exception exception, string format, params object[] args)
		{
			if (_logger.IsErrorEnabled)
			{
				_logger.Error(exception, _logPrefix + format, args);
			}
		}

		protected void ControllerLogFatal(string format, params object[] args)
		{
			if (_logger.IsFatalEnabled)
			{
				_logger.Fatal(_logPrefix + format, args);
			}
		}

		protected void ControllerLogFatal(Exception exception, string format, params object[] args)
		{
			if (_logger.IsFatalEnabled)
			{
				_logger.Fatal(exception, _logPrefix + format, args);
			}
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return _toString;
		}
	}
}
