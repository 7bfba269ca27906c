/*
 * Wraps a call so that any exception it throws is logged with the caller-supplied method name and
 * then rethrown. There are four variants: synchronous or awaited, with or without a result. Each
 * one catches the exception, logs it if a logger was given, and rethrows it through
 * ExceptionDispatchInfo so the original stack trace survives. Callers therefore see the same
 * exception they would have seen without the wrapper.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Syvonor.Logging;

namespace Syvonor.CPD.GATT
{
	internal sealed class ActionLogHelper
	{
		private readonly ILogger _logger;

		public ActionLogHelper(ILogger logger)
		{
			_logger = logger;
		}

		public void ActionLogException(Action action, string methodName)
		{
			Exception actionException = null;
			try
			{
				action();
			}
			catch (Exception ex)
			{
				actionException = ex;
			}

			if (actionException != null)
			{
				// The logger is optional: when null, nothing is logged, but the exception is still
				// rethrown.
				_logger?.Error(actionException, "Exception in {0} : {1}", methodName, actionException.Message);
				ExceptionDispatchInfo.Capture(actionException).Throw();
			}
		}

		public async Task ActionLogExceptionAsync(Func<Task> action, string methodName)
		{
			Exception actionException = null;
			try
			{
				// ConfigureAwait(false) lets the rest of the method, including logging, run
				// without returning to the caller's synchronization context.
				await action().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				actionException = ex;
			}

			if (actionException != null)
			{
				_logger?.Error(actionException, "Exception in {0} : {1}", methodName, actionException.Message);
				ExceptionDispatchInfo.Capture(actionException).Throw();
			}
		}

		public T ActionLogException<T>(Func<T> method, string methodName)
		{
			T result;
			Exception actionException = null;
			try
			{
				result = method();
			}
			catch (Exception ex)
			{
				actionException = ex;
				result = default;
			}

			if (actionException != null)
			{
				_logger?.Error(actionException, "Exception in {0} : {1}", methodName, actionException.Message);
				ExceptionDispatchInfo.Capture(actionException).Throw();
			}

			return result;
		}

		public async Task<T> ActionLogExceptionAsync<T>(Func<Task<T>> method, string methodName)
		{
			T result;
			Exception actionException = null;
			try
			{
				result = await method().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				actionException = ex;
				result = default;
			}

			if (actionException != null)
			{
				_logger?.Error(actionException, "Exception in {0} : {1}", methodName, actionException.Message);
				ExceptionDispatchInfo.Capture(actionException).Throw();
			}

			return result;
		}
	}
}
