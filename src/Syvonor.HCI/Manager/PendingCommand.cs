/*
 * Holds the responses received for one issued command on one connection handle and lets a caller
 * await the response it expects. AddResponse writes responses into an unbounded channel.
 * WaitForResponseAsync reads from that channel within a timeout taken from the options; it returns
 * the first failed response, or the first response of the requested type on the requested handle,
 * and puts anything else back. CancelPending makes waits throw HciCommandCanceledException, while
 * Dispose makes them return null.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.HCI.Exceptions;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	[DebuggerDisplay("Opcode: {" + nameof(Opcode) + "}, Handle: {" + nameof(ConnectionHandleValue) +
	                 "}, Count: {" + nameof(_receivedBufferAsync) + ".Reader.Count}")]
	public sealed class PendingCommand : IDisposable
	{
		private static ILogger Logger => LogManager.GetLogger<PendingCommand>();

		private readonly NibelungOptions _options;
		private readonly Channel<CommandResponseBase> _receivedBufferAsync;
		private readonly CancellationTokenSource _cancellationTokenSource;
		private bool _disposed;

		public CommandOpcode Opcode { get; }
		public int ConnectionHandleValue { get; }
		/// <summary>
		/// The value -1 marks a command that is not tied to any connection.
		/// </summary>
		public bool HasConnectionHandle => ConnectionHandleValue != -1;

		public PendingCommand(CommandOpcode opcode, NibelungOptions options, int connectionHandleValue)
		{
			Opcode = opcode ?? throw new ArgumentNullException(nameof(opcode));
			_options = options ?? throw new ArgumentNullException(nameof(options));
			ConnectionHandleValue = connectionHandleValue;
			// The channel is unbounded, so writes never wait for room, and responses stay buffered
			// until a waiter takes them.
			_receivedBufferAsync = Channel.CreateUnbounded<CommandResponseBase>();
			_cancellationTokenSource = new CancellationTokenSource();

		}

		public void AddResponse(CommandResponseBase response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			CheckNotDisposed();

			if (Logger.IsDebugEnabled)
				Logger.Debug("AddResponse: Connection Handle {0}, Response Type: {1}", ConnectionHandleValue,
					response.GetType().Name);

			// Once Dispose has completed the writer, TryWrite returns false and the response is
			// discarded.
			_receivedBufferAsync.Writer.TryWrite(response);
		}

		public void CancelPending()
		{
			Logger.Debug($"PendingCommand({Opcode}): Canceled by user");
			// This token is linked into every current and later wait, so each of them ends with
			// HciCommandCanceledException.
			_cancellationTokenSource.Cancel();
		}
		
		public async Task<T> WaitForResponseAsync<T>(int connectionHandleValue, TimeSpan? timeout = null, CancellationToken cancellationToken = default) where T : CommandResponseBase
		{
			// The timeout is picked from the type's name: for example, a T whose name contains
			// "Status" gets the command status timeout, and any other T gets the command completed
			// timeout. An explicit timeout overrides both.
			var timeSpan = timeout ?? GetCommandTimeout(typeof(T).Name.Contains("Status"));

			var response = await TakeFromBufferAsync<T>(connectionHandleValue, timeSpan, cancellationToken).ConfigureAwait(false);

			return (T) response;
		}

		private async Task<CommandResponseBase> TakeFromBufferAsync<T>(int connectionHandleValue, TimeSpan timeout, CancellationToken cancellationToken) where T : CommandResponseBase
		{
			// The linked source trips on CancelPending, on the caller's token, or on the timeout
			// set below, and any of these ends the ReadAsync.
			var timeoutTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, cancellationToken);

			try
			{
				if (Logger.IsDebugEnabled)
				{
					var t = typeof(T).Name.Replace("Response", "");
					var formatedTimeout = timeout.ToString("s's 'fff'ms'");
					Logger.Debug("Command {0} waiting for event : {1} with timeout {2}", Opcode, t, formatedTimeout);
				}

				timeoutTokenSource.CancelAfter(timeout);

				while (true)
				{
					var response = await _receivedBufferAsync.Reader.ReadAsync(timeoutTokenSource.Token).ConfigureAwait(false);

					// Checking again after the read means a response that arrives at the same
					// moment as a cancel or timeout is not returned.
					_cancellationTokenSource.Token.ThrowIfCancellationRequested();
					timeoutTokenSource.Token.ThrowIfCancellationRequested();

					// A failed response ends the wait whatever its type or handle, so the error
					// responses injected by the cancel paths reach the waiter.
					if (!response.IsSuccess)
					{
						return response;
					}

					// Example: while waiting for T on handle 5, a T for handle 7 is not taken; it
					// is written back to the end of the channel.
					if (response is T resp && response.ConnectionHandleValue == connectionHandleValue)
					{
						return response;
					}

					Logger.Debug("Response not expexcted at this time. Putting it back in the queue (Opcode: {0}. Expected: {1}, was: {2})", Opcode, typeof(T).Name, response.GetType().Name);
					
					await _receivedBufferAsync.Writer.WriteAsync(response, timeoutTokenSource.Token).ConfigureAwait(false);
					
					// If only 1 left (that we just put back on the queue), then pause shortly to allow the reader thread to process possible pending data
					if (_receivedBufferAsync.Reader.Count == 1)
						await Task.Delay(10, timeoutTokenSource.Token).ConfigureAwait(false);
				}
			}
			catch (ObjectDisposedException)
			{
				return null;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
			catch (Exception e) when (e is TaskCanceledException || e is OperationCanceledException)
			{
				// CancelPending is checked first. A cancelled caller token also cancels the linked
				// source, so it surfaces as HciTimeoutException, just like an expired timeout.
				if (_cancellationTokenSource.IsCancellationRequested)
				{
					throw new HciCommandCanceledException(Opcode, "HCI command canceled");
				}
				else if (timeoutTokenSource.IsCancellationRequested)
				{
					throw new HciTimeoutException("HCI command timeout. Timeout in TakeFromBuffer, HCI command: {0}", Opcode);
				}

				return null;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private TimeSpan GetCommandTimeout(bool waitForCommandStatusEvent)
		{
			if (waitForCommandStatusEvent)
			{
				return _options.GetHciCommandStatusTimeout(Opcode);
			}

			return _options.GetHciCommandCompletedTimeout(Opcode);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void CheckNotDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException("Pending-Command has been disposed");
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				// The flag is set before the writer is completed, so later AddResponse calls throw
				// ObjectDisposedException instead of writing.
				_disposed = true;
				_receivedBufferAsync.Writer.TryComplete();
			}
		}


		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			if (HasConnectionHandle)
			{
				return $"Opcode: {Opcode}, ConnectionHandle: {ConnectionHandleValue}, Count: {_receivedBufferAsync.Reader.Count}";
			}
			return $"Opcode: {Opcode}, Count: {_receivedBufferAsync.Reader.Count}";
		}
	}
}
