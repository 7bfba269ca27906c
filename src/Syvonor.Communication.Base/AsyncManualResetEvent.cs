/*
 * Provides an awaitable manual-reset event built on a TaskCompletionSource. Set completes the
 * current task so its waiters resume, and Reset puts a fresh source in place once the old one has
 * completed. Continuations run asynchronously, so Set does not run waiter code inline on its
 * caller. Dispose cancels the current source and clears the field.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base
{
	// This implementation uses a task completion source rather than a semaphore.
	internal class AsyncManualResetEvent : IDisposable
	{
		private volatile TaskCompletionSource<bool> _taskCompletionSource;
		private bool _disposed;

		public AsyncManualResetEvent(bool initialState)
		{
			_taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			if (initialState)
			{
				_taskCompletionSource.TrySetResult(true);
			}

			_disposed = false;
		}

		public async Task<bool> WaitAsync()
		{
			return await _taskCompletionSource.Task.ConfigureAwait(false);
		}

		public async Task<bool> WaitAsync(int millisecondsTimeout, CancellationToken cancellationToken)
		{
			// A timeout of -1 becomes -1 ms, which Task.Delay treats as infinite.
			return await WaitAsync(TimeSpan.FromMilliseconds(millisecondsTimeout), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns false on timeout and also on cancellation, because the cancelled delay simply
		/// wins WhenAny.
		/// </summary>
		public async Task<bool> WaitAsync(TimeSpan timeSpan, CancellationToken cancellationToken)
		{
			var completedTask = await Task.WhenAny(_taskCompletionSource.Task, Task.Delay(timeSpan, cancellationToken)).ConfigureAwait(false);
			return completedTask == _taskCompletionSource.Task;
		}

		public async Task<bool> WaitAsync(CancellationToken cancellationToken)
		{
			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				// Cancelling completes only this waiter's own source; the shared event is left
				// untouched.
				var cancelSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				cts.Token.Register(() => cancelSource.TrySetResult(true));
				await Task.WhenAny(_taskCompletionSource.Task, cancelSource.Task).ConfigureAwait(false);
			}

			// Throws when the token was cancelled, even if the event was set at the same moment;
			// otherwise it reports true.
			cancellationToken.ThrowIfCancellationRequested();
			return true;
		}

		public void Set()
		{
			_taskCompletionSource.TrySetResult(true);
		}

		public void Reset()
		{
			// Retries until the field holds a pending source. A pending source needs no change,
			// and a failed compare-exchange means another thread replaced the field first.
			while (true)
			{
				var tcs = _taskCompletionSource;
				if (tcs == null)
				{
					break;
				}

				if (!tcs.Task.IsCompleted ||
					Interlocked.CompareExchange(ref _taskCompletionSource, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), tcs) == tcs)
				{
					break;
				}
			}
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;
				_taskCompletionSource.TrySetCanceled();
				_taskCompletionSource = null;
			}
		}
	}
}
