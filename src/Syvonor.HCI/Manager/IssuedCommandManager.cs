/*
 * Tracks commands sent to the controller so that their responses reach the caller waiting for
 * them. PrepareCommand lazily creates one PendingCommandQueue per opcode and returns that queue's
 * PendingCommand for a connection handle. FindAndSignalCommand pushes an incoming response into
 * the queue for its opcode. The two cancel methods inject a response so that a wait ends early.
 * The opcode dictionary is only read or changed under _commandLock, and the calls into a queue are
 * made after that lock is released.
 */
using System;
using System.Collections.Generic;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	/// <summary>
	/// Keeps one PendingCommandQueue per opcode; each queue holds one pending command per
	/// connection handle. Every access to the dictionary outside Dispose takes the lock.
	/// </summary>
	public sealed class IssuedCommandManager : IIssuedCommandManager, IDisposable
	{
		private readonly NibelungOptions _options;
		private readonly INibelungState _nibelungState;
		/// <summary>
		/// Entries are added only by PrepareCommand and removed only by Dispose.
		/// </summary>
		private readonly Dictionary<CommandOpcode, PendingCommandQueue> _issuedCommands;
		private readonly object _commandLock;
		private bool _disposed;

		private static ILogger Logger => LogManager.GetLogger<IssuedCommandManager>();

		public IssuedCommandManager(NibelungOptions options, INibelungState nibelungState)
		{
			_issuedCommands = new Dictionary<CommandOpcode, PendingCommandQueue>();
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_nibelungState = nibelungState ?? throw new ArgumentNullException(nameof(nibelungState));
			_commandLock = new object();

			Logger.Debug("IssuedCommandManager started");
		}

		public void FindAndSignalCommand(CommandOpcode opcode, CommandResponseBase response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			CheckNotDisposed();

			// The queue is fetched under the lock but signalled outside it, so the queue's own
			// locking never nests inside _commandLock.
			PendingCommandQueue q;
			lock (_commandLock)
			{
				var exists = EnsureIssuedCommandExist(opcode);
				q = exists ? _issuedCommands[opcode] : null;
			}
			if (q != null)
			{
				q.SignalCommandResponse(response);
				return;
			}

			// If no queue exists for the opcode, the response is dropped, and the warning is
			// skipped while shutting down.
			if (!_nibelungState.ClosingDown)
			{
				Logger.Warn("Signaling non-existing waiting command : {0}", opcode);
			}
		}

		public PendingCommand PrepareCommand(CommandOpcode opcode, int connectionHandleValue)
		{
			CheckNotDisposed();

			PendingCommandQueue q;
			lock (_commandLock)
			{
				if (!_issuedCommands.TryGetValue(opcode, out q))
				{
					q = new PendingCommandQueue(opcode, _options);
					_issuedCommands[opcode] = q;
				}
			}

			return q.CreatePendingCommand(connectionHandleValue);
		}

		public void CancelCommand(CommandOpcode opcode, int connectionHandleValue, CommandResponseBase response)
		{
			CheckNotDisposed();
			PendingCommandQueue q;
			lock (_commandLock)
			{
				// If no command was ever prepared for this opcode, nothing is cancelled.
				_issuedCommands.TryGetValue(opcode, out q);
			}
			if (q != null)
			{
				Logger.Debug("Cancelling pending command: {0}", opcode);
				q.CancelPendingCommand(connectionHandleValue, response);
			}
		}

		public void CancelAllCommandsForConnection(int connectionHandleValue, byte hciErrorCode)
		{
			CheckNotDisposed();

			List<KeyValuePair<CommandOpcode, PendingCommandQueue>> snapshot;
			lock (_commandLock)
			{
				// Copying the pairs lets each queue be cancelled without holding _commandLock, and
				// lets PrepareCommand add opcodes meanwhile without breaking this enumeration.
				snapshot = new List<KeyValuePair<CommandOpcode, PendingCommandQueue>>(_issuedCommands);
			}

			foreach (var issuedCommand in snapshot)
			{
				// The factory runs only for queues holding a pending command for this handle, so
				// each one gets a CommandStatusErrorResponse carrying that queue's opcode and the
				// given HCI error code.
				issuedCommand.Value.CancelPendingCommand(connectionHandleValue,
					() => new CommandStatusErrorResponse(issuedCommand.Key, hciErrorCode));
			}
		}

		private bool EnsureIssuedCommandExist(CommandOpcode opcode)
		{
			// Returns false whenever the opcode has no queue, but logs the error only for opcodes
			// not flagged as allowed to arrive without a request.
			if (!_issuedCommands.ContainsKey(opcode))
			{
				if (opcode.AllowResponseWithoutRequest)
				{
					return false;
				}

				Logger.Error("Issued command for '{0}' does not exist!", opcode);
				return false;
			}

			return true;
		}

		private void CheckNotDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException("Issued Command has been disposed");
		}

		public void Dispose()
		{
			if (!_disposed)
			{
				_disposed = true;

				try
				{
					// Disposing a queue completes the channels of its pending commands, so their
					// waits end with a null result.
					foreach (var x in _issuedCommands.Values)
					{
						x.Dispose();
					}

					_issuedCommands.Clear();
				}
				catch (Exception)
				{
					// Ignore
				}
			}
		}
	}
}
