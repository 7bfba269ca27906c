/*
 * Lets callers await until a set number of Signal calls have arrived. The count is an int
 * decremented atomically, and when it reaches zero the wrapped AsyncManualResetEvent is set, which
 * completes every pending and later wait. The event is never reset here, so one instance counts
 * down once, and a count of 0 starts it already set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base
{
	// This async version of CountdownEvent uses the existing AsyncManualResetEvent
	public class AsyncCountdownEvent : IDisposable
	{
		private readonly AsyncManualResetEvent manualEvent;
		private int remainingCount;

		public AsyncCountdownEvent(int initialCount)
		{
			if (initialCount < 0)
			{
				throw new ArgumentException(nameof(initialCount));
			}

			this.manualEvent = new AsyncManualResetEvent(initialCount == 0);
			this.remainingCount = initialCount;
		}

		public async Task<bool> WaitAsync()
		{
			return await this.manualEvent.WaitAsync().ConfigureAwait(false);
		}

		public async Task<bool> WaitAsync(int millisecondsTimeout, CancellationToken cancellationToken)
		{
			return await this.manualEvent.WaitAsync(millisecondsTimeout, cancellationToken).ConfigureAwait(false);
		}

		public async Task<bool> WaitAsync(TimeSpan timeSpan, CancellationToken cancellationToken)
		{
			return await this.manualEvent.WaitAsync(timeSpan, cancellationToken).ConfigureAwait(false);
		}

		public async Task<bool> WaitAsync(CancellationToken cancellationToken)
		{
			return await this.manualEvent.WaitAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Example: starting at 2, two calls take the count to 1 and then 0 and set the event. A
		/// third call reaches -1 and throws, and the count stays at -1.
		/// </summary>
		public void Signal()
		{
			var count = Interlocked.Decrement(ref this.remainingCount);
			if (count == 0)
			{
				this.manualEvent.Set();
			}

			if (count < 0)
			{
				throw new InvalidOperationException();
			}
		}

		public void Dispose()
		{
			if (this.manualEvent != null)
			{
				this.manualEvent.Dispose();
			}
		}
	}
}
