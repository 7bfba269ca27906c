/*
 * Keeps at most one PendingCommand per connection handle for a single opcode, using -1 as the key
 * for commands not tied to a connection. The sending side (CreatePendingCommand) and the receiving
 * side (SignalCommandResponse) both use find-or-create. Whichever side comes first creates the
 * entry, so a response that arrives before anyone waits is buffered in it. Entries stay in the
 * dictionary until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	internal sealed class PendingCommandQueue : IDisposable
	{
		private static ILogger Logger => LogManager.GetLogger<PendingCommandQueue>();

		private readonly CommandOpcode _opcode;
		private readonly NibelungOptions _options;
		/// <summary>
		/// This is copied from the opcode; when it is false, only the -1 handle may be prepared.
		/// </summary>
		private readonly bool _connectionSpecific;
		private readonly Dictionary<int, PendingCommand> _pendingCommands;
		private readonly object _pendingLock;
		private bool _disposed;

		public PendingCommandQueue(CommandOpcode opcode, NibelungOptions options)
		{
			_opcode = opcode ?? throw new ArgumentNullException(nameof(opcode));
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_connectionSpecific = opcode.ConnectionSpecific;
			_pendingCommands = new Dictionary<int, PendingCommand>();
			_pendingLock = new object();
		}

		public PendingCommand CreatePendingCommand(int connectionHandleValue)
		{
			// Example: for an opcode that is not connection specific, handle 12 throws while -1
			// passes. For a connection-specific opcode, any handle passes.
			if (!(_connectionSpecific || connectionHandleValue == -1))
			{
				throw new InvalidOperationException("Command is not connection specific");
			}

			CheckNotDisposed();

			// Repeated calls with the same handle return the same PendingCommand, along with any
			// responses still buffered in it.
			var pendingCommand = FindCreatePendingCommand(connectionHandleValue);

			if (connectionHandleValue != -1)
			{
				Logger.Debug("CreatePendingCommand. Opcode: {0}, Connection Handle: {1}", _opcode, connectionHandleValue);
			}
			else
			{
				Logger.Debug("CreatePendingCommand. Opcode: {0}", _opcode);
			}

			return pendingCommand;
		}
		public void CancelPendingCommand(int connectionHandleValue, CommandResponseBase response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			CheckNotDisposed();

			// Only an existing pending command receives the response; none is created here.
			var pending = FindPendingCommand(connectionHandleValue);

			pending?.AddResponse(response);
		}

		public void CancelPendingCommand(int connectionHandleValue, Func<CommandResponseBase> createResponse)
		{
			CheckNotDisposed();

			var pending = FindPendingCommand(connectionHandleValue);

			if (pending != null)
			{
				Logger.Debug($"Cancelling pending command: {pending.Opcode} with connectionHandelValue: {pending.ConnectionHandleValue}");
				// The factory runs only when a pending command exists for the handle.
				var response = createResponse();
				if (response == null)
					throw new InvalidOperationException("CancelPendingCommand create-response method returned null");

				pending.AddResponse(response);
			}
		}

		public void SignalCommandResponse(CommandResponseBase response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			CheckNotDisposed();

			var connectionHandle = response.ConnectionHandleValue;

			if (Logger.IsDebugEnabled)
			{
				var ch = connectionHandle == -1 ? string.Empty : $", Connection Handle: {connectionHandle}";
				Logger.Debug("SignalCommandResponse: Command: {0}{1}, Response Type: {2}", response.Command, ch, response.GetType().Name);
			}

			// The response's own handle picks the entry, and a handle never prepared gets a new
			// entry that holds the response until someone waits.
			var pending = FindCreatePendingCommand(connectionHandle);

			pending.AddResponse(response);
		}

		private PendingCommand FindCreatePendingCommand(int connectionHandleValue)
		{
			PendingCommand pendingCommand;

			lock (_pendingLock)
			{
				// FindPendingCommand takes _pendingLock again, but Monitor locks are reentrant, so
				// this does not block, and lookup plus insert stay one atomic step.
				pendingCommand = FindPendingCommand(connectionHandleValue);
				if (pendingCommand == null)
				{
					pendingCommand = new PendingCommand(_opcode, _options, connectionHandleValue);

					_pendingCommands[connectionHandleValue] = pendingCommand;
				}
			}

			return pendingCommand;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private PendingCommand FindPendingCommand(int connectionHandleValue)
		{
			PendingCommand result;
			lock (_pendingLock)
			{
				_pendingCommands.TryGetValue(connectionHandleValue, out result);
			}
			return result;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void CheckNotDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException("Command Queue has been disposed");
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;

				try
				{
					lock (_pendingLock)
					{
						// Disposing each command completes its channel, so its waiters return
						// null.
						foreach (var x in _pendingCommands.Values)
						{
							x.Dispose();
						}

						_pendingCommands.Clear();
					}
				}
				catch (Exception)
				{
					// Ignore
				}

				lock (_pendingLock)
				{
					_pendingCommands.Clear();
				}

			}
		}
	}
}
