/*
 * Wraps a lower-level connection-oriented L2CAP channel for one device and slave PSM, adding send,
 * credit, close and disconnect-notification operations on top of it. Instances come only from
 * CreateAsync. It either takes an already-established channel, which the constructor hooks up and
 * InitializeAsync then activates, or takes none, in which case ConnectAsync later requests one
 * through the signalling controller. Once a channel is held, HookUpChannel routes its credit, data
 * and disconnect events to the user delegates and to OnDisconnected, logging any handler
 * exceptions. The _channel field is the connection state: null means not connected, and both
 * CloseAsync and Dispose set it back to null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.CPD.Exceptions;
using Syvonor.CPD.Internal;
using Syvonor.Logging;
using Syvonor.L2CAP.Signalling;

// ReSharper disable ConditionIsAlwaysTrueOrFalse

namespace Syvonor.CPD.Device.COC
{
	internal sealed class CoChannel : ICoChannelEx, ICoChannel, IDisposable
	{
		private readonly IL2CapSignallingController _il2CapSignallingController;
		/// <summary>
		/// Null before ConnectAsync succeeds (when no channel was passed in) and after CloseAsync
		/// or Dispose; IsConnected and every operation guard read it.
		/// </summary>
		private IConnectionOrientedChannel _channel;

		private readonly ushort _maxSduSize;
		private readonly ushort _maxPduSize;
		private readonly NibelungOptions _options;
		private readonly Action<CoChannel> _disconnectCallback;

		private static ILogger Logger => LogManager.GetLogger<CoChannel>();

		public IBleDevice Device { get; }

		/// <summary>
		/// Destination credits are the send credits granted by the remote side and Source credits
		/// are the local receive credits; both read 0 while no channel is held.
		/// </summary>
		public int AvailableCredits => _channel?.Destination.Credits ?? 0;
		public int AvailableReceiveCredits => _channel?.Source.Credits ?? 0;

		public int SduSize => _maxSduSize;
		public int PduSize => _maxPduSize;
		public ushort SlavePsm { get; }
		/// <summary>
		/// Copied from the remote side whenever a channel is attached and never reset, so after a
		/// close they still hold the last connection's values.
		/// </summary>
		public ushort SlaveMaxPduSize { get; private set; }
		public ushort SlaveMaxSduSize { get; private set; }

		public CoCDataReceivedDelegate OnCocDataReceived { get; set; }
		public CoCCreditsAvailableDelegate OnCreditsAvailable { get; set; }
		public event AsyncEventHandler<CoChannelDisconnectEventArgs> OnDisconnected;

		private bool IsConnected => _channel != null;

		private CoChannel(IBleDevice device, IL2CapSignallingController il2CapSignallingController, IConnectionOrientedChannel channel, ushort slavePsm, ushort maxSduSize, ushort maxPduSize,
			NibelungOptions options, Action<CoChannel> disconnectCallback = null)
		{
			_il2CapSignallingController = il2CapSignallingController ?? throw new ArgumentNullException(nameof(il2CapSignallingController));
			_channel = channel;

			_maxSduSize = maxSduSize;
			_maxPduSize = maxPduSize;
			_options = options ?? throw new ArgumentNullException(nameof(options));
			_disconnectCallback = disconnectCallback;

			Device = device ?? throw new ArgumentNullException(nameof(device));
			SlavePsm = slavePsm;

			// With no channel the constructor only stores settings, and ConnectAsync must run
			// before any send or credit call; handlers are attached before the remote sizes are
			// read.
			if(_channel != null)
			{
				HookUpChannel();
				SlaveMaxPduSize = _channel.Destination.PduSize;
				SlaveMaxSduSize = _channel.Destination.SduSize;
				_disconnectFired = false;
			}
		}

		/// <summary>
		/// Activates a channel supplied at construction; when none was supplied nothing happens.
		/// </summary>
		private async Task InitializeAsync(CancellationToken cancellationToken = default)
		{
			if (_channel != null) await _il2CapSignallingController.ActivateChannelAsync(_channel, default(CancellationToken)).ConfigureAwait(false);
		}

		/// <summary>
		/// The constructor is private, so this is the only way to build an instance; activation
		/// runs after the handlers are attached.
		/// </summary>
		public static async Task<CoChannel> CreateAsync(IBleDevice device, IL2CapSignallingController il2CapSignallingController, IConnectionOrientedChannel channel, ushort slavePsm, ushort maxSduSize, ushort maxPduSize,
			NibelungOptions options, Action<CoChannel> disconnectCallback = null, CancellationToken cancellationToken = default)
		{
			var coChannel = new CoChannel(device, il2CapSignallingController, channel, slavePsm, maxSduSize, maxPduSize, options, disconnectCallback);
			await coChannel.InitializeAsync(cancellationToken).ConfigureAwait(false);
			return coChannel;
		}

		[DebuggerStepThrough]
		[EditorBrowsable(EditorBrowsableState.Never)]
		T ICoChannelEx.GetByType<T>()
		{
			// Returns the controller or the underlying channel only for those exact types, and
			// default (null) for any other T; the channel result is also null while not connected.
			if (typeof(T) == typeof(IL2CapSignallingController)) return _il2CapSignallingController as T;
			if (typeof(T) == typeof(IConnectionOrientedChannel)) return _channel as T;
			return default(T);
		}

		public async Task ConnectAsync(ushort initialCredits, TimeSpan connectTimeout, CancellationToken cancellationToken)
		{
			// A second ConnectAsync on a held channel fails rather than replacing it.
			if (IsConnected) throw new InvalidOperationException("Connection Oriented channel already connected");

			try
			{
				var channel = await _il2CapSignallingController.SendLeCreditBasedConnectionRequestAsync(SlavePsm, 0, _maxSduSize, _maxPduSize, initialCredits, connectTimeout, cancellationToken).ConfigureAwait(false);
				// The channel is stored and hooked up before ActivateChannelAsync, so events
				// raised once it is active already have handlers; resetting _disconnectFired lets
				// this new connection report its own disconnect.
				_channel = channel;
				HookUpChannel();
				SlaveMaxPduSize = _channel.Destination.PduSize;
				SlaveMaxSduSize = _channel.Destination.SduSize;
				_disconnectFired = false;

				await _il2CapSignallingController.ActivateChannelAsync(_channel, cancellationToken).ConfigureAwait(false);
			}
			catch (LeCreditBasedTimeoutException ex)
			{
				throw new ConnectionOrientedChannelTimeoutException("Timeout trying to establish Connection-Oriented channel", ex);
			}
			catch (LeCreditBasedConnectionRequestException ex)
			{
				// The L2CAP result code of a refused request is mapped to a ConnectionRejectReason
				// so callers see why the remote side refused.
				var reason = ConnectionRejectReasonMapper.L2CapResultToConnectionRejectReason(ex.ErrorCode);
				throw new ConnectionOrientedChannelConnectException(ex.Message, reason, ex);
			}
			catch (Exception ex)
			{
				throw new ConnectionOrientedChannelConnectException(ex.Message, ex);
			}
		}

		public async Task WriteAsync(CancellationToken cancellationToken = default, params byte[] data)
		{
			await WriteAsync(_options.CoCSendTimeout, cancellationToken, data).ConfigureAwait(false);
		}

		public async Task WriteAsync(TimeSpan timeout, CancellationToken cancellationToken = default, params byte[] data)
		{
			// The cast truncates toward zero, so a timeout of -0.5 ms gives TotalMilliseconds
			// -0.5, casts to 0 and is accepted; only -1 ms or less throws.
			if ((long)timeout.TotalMilliseconds < 0) throw new InvalidOperationException("Timeout must be positive");
			MustBeConnected();

			try
			{
				await _channel.SendAsync(data, timeout, cancellationToken).ConfigureAwait(false);
			}
			catch (LeCreditBasedTimeoutException ex)
			{
				throw new ConnectionOrientedChannelTimeoutException("WriteAsync timeout", ex);
			}
			catch (LeCreditBasedConnectionDataSizeException ex)
			{
				throw new ConnectionOrientedChannelDataSizeException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				// Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so
				// exceptions already in this library's hierarchy pass through unwrapped while any
				// other exception is wrapped once.
				if (ex is ConnectionOrientedChannelException)
				{
					ExceptionDispatchInfo.Capture(ex).Throw();
				}

				throw new ConnectionOrientedChannelException(ex.Message, ex);
			}
		}

		public async Task AddCreditsAsync(ushort credits, CancellationToken cancellationToken)
		{
			// As a ushort, credits cannot be negative, so the accepted range is 1..65535.
			if (credits == 0) throw new ArgumentOutOfRangeException(nameof(credits), "Credits must be a positive number");
			MustBeConnected();

			Logger.Debug($"Adding {credits} receiver credits manually");
			try
			{
				await _channel.AddReceiverCreditsAsync(credits, cancellationToken).ConfigureAwait(false);
			}
			catch (LeCreditBasedTimeoutException ex)
			{
				throw new ConnectionOrientedChannelTimeoutException("AddCredits timeout", ex);
			}
			catch (LeCreditBasedConnectionDataSizeException ex)
			{
				throw new ConnectionOrientedChannelDataSizeException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				if (ex is ConnectionOrientedChannelException)
				{
					ExceptionDispatchInfo.Capture(ex).Throw();
				}

				throw new ConnectionOrientedChannelException(ex.Message, ex);
			}
		}

		public async Task CloseAsync(CancellationToken cancellationToken)
		{
			await CloseAsync(_options.CoCDisconnectTimeout, cancellationToken).ConfigureAwait(false);
		}

		public async Task CloseAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			// When no channel is held, the call passes the timeout check and then returns without
			// doing anything.
			if ((long)timeout.TotalMilliseconds < 0) throw new InvalidOperationException("Timeout must be positive");

			if (IsConnected)
			{
				try
				{
					if (_channel != null) await _channel.DisconnectAsync(timeout, cancellationToken).ConfigureAwait(false);
					// Setting the flag after a local close stops ExternallyDisconnectedAsync from
					// raising OnDisconnected for the same disconnect, and the callback lets the
					// owner drop this channel.
					_disconnectFired = true;
					_disconnectCallback?.Invoke(this);
				}
				catch (LeCreditBasedTimeoutException ex)
				{
					throw new ConnectionOrientedChannelTimeoutException("Close channel timeout", ex);
				}
				catch (Exception ex)
				{
					if (ex is ConnectionOrientedChannelException)
					{
						ExceptionDispatchInfo.Capture(ex).Throw();
					}

					throw new ConnectionOrientedChannelException(ex.Message, ex);
				}
				finally
				{
					// Runs on success and on failure alike, so after any CloseAsync on a held
					// channel the instance counts as not connected.
					_channel = null;
				}
			}
		}

		/// <summary>
		/// Returns at once if credits are already available; otherwise it blocks the calling
		/// thread, polling AvailableCredits until it is positive, and returns false when the
		/// timeout expires.
		/// </summary>
		public bool WaitForAvailableCredits(TimeSpan timeout)
		{
			if (AvailableCredits > 0) return true;
			return SpinWait.SpinUntil(() => AvailableCredits > 0, timeout);
		}

		public bool WaitForAvailableCredits(int timeoutMs)
		{
			if (AvailableCredits > 0) return true;
			// As with SpinWait.SpinUntil, -1 milliseconds waits without limit.
			return SpinWait.SpinUntil(() => AvailableCredits > 0, timeoutMs);
		}

		public bool WaitForAvailableCredits(TimeSpan timeout, CancellationToken token)
		{
			if (AvailableCredits > 0) return true;
			// Cancellation ends the wait with false rather than throwing.
			if (token.IsCancellationRequested) return false;
			return SpinWait.SpinUntil(() => AvailableCredits > 0 || token.IsCancellationRequested, timeout);
		}

		private bool _disposed;
		private bool _disconnectFired;

		/// <summary>
		/// Only raises OnDisconnected while the instance is not disposed and no disconnect has been
		/// reported; the flag is set before the handlers are awaited, so a re-entrant call from a
		/// handler does not raise it again.
		/// </summary>
		internal async Task ExternallyDisconnectedAsync(bool terminatedByLocalHost, CancellationToken cancellationToken)
		{
			if (!_disposed && !_disconnectFired)
			{
				_disconnectFired = true;
				await EventHelpers
					.InvokeUserEventAsync(this,
						nameof(OnDisconnected), 
						OnDisconnected,
						() => new CoChannelDisconnectEventArgs(this, terminatedByLocalHost),
						InvokeMethodAsync.Task,
						cancellationToken: cancellationToken)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Dispose removes exactly these three subscriptions.
		/// </summary>
		private void HookUpChannel()
		{
			_channel.OnAdditionalCredits += OnCreditsAvailableHandlerAsync;
			_channel.OnDataReceived += OnChannelReceiveDataHandlerAsync;
			_channel.OnDisconnected += OnChannelDisconnectedHandlerAsync;
		}

		/// <summary>
		/// Each event is wrapped in a new CoCDataReceivedEventArgs; an exception from the user
		/// delegate, or from mapping an unknown receive status, is logged and not passed back to
		/// the channel.
		/// </summary>
		private async Task OnChannelReceiveDataHandlerAsync(object sender, DynamicChannelDataReceivedEventArgs e, CancellationToken cancellationToken)
		{
			if (Logger.IsDebugEnabled) Logger.Debug($"OnChannelReceiveData received: {e}");
			try
			{
				if (OnCocDataReceived != null)
					await OnCocDataReceived(new CoCDataReceivedEventArgs(this, e), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Exception in OnCocDataReceived handler : {ex.Message}");
			}
		}

		private async Task OnCreditsAvailableHandlerAsync(object sender, DynamicChannelAdditionalCreditsEventArgs e, CancellationToken cancellationToken)
		{
			Logger.Debug($"OnCreditsAvailable received: {e}");
			try
			{
				// The lower-level CreditsAvailable count becomes AvailableCredits and
				// AdditionalCredits becomes CreditsAdded.
				if (OnCreditsAvailable != null)
					await OnCreditsAvailable(new CoCCreditsAvailableArgs(this, e.CreditsAvailable, e.AdditionalCredits), cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Exception in OnCreditsAvailable handler : {ex.Message}");
			}
		}

		/// <summary>
		/// Raises OnDisconnected directly, without checking or setting _disconnectFired, and does
		/// not await the task it returns, so only exceptions thrown synchronously by the invocation
		/// are caught and logged.
		/// </summary>
		private Task OnChannelDisconnectedHandlerAsync(object sender, ConnectionOrientedChannelDisconnectEventArgs e, CancellationToken cancellationToken)
		{
			Logger.Debug($"OnChannelDisconnected received: {e}");
			try
			{
				OnDisconnected?.Invoke(this, new CoChannelDisconnectEventArgs(this, e), cancellationToken);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, $"Exception in OnChannelDisconnected handler : {ex.Message}");
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// WriteAsync and AddCreditsAsync call this before their try blocks, so this exception
		/// reaches the caller without being wrapped.
		/// </summary>
		private void MustBeConnected()
		{
			if (!IsConnected) throw new ConnectionOrientedChannelException("Connection Oriented channel is not connected");
		}
		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			if (!IsConnected) return "Not Connected";
			return $"Channel: {_channel}";
		}

		/// <summary>
		/// A second call does nothing; user delegates and the disconnect flag are cleared first so
		/// no event reaches user code during teardown.
		/// </summary>
		public void Dispose()
		{
			if (!_disposed)
			{
				OnCocDataReceived = null;
				OnCreditsAvailable = null;
				OnDisconnected = null;
				_disconnectFired = true;

				var channel = _channel;
				if(channel != null)
				{
					channel.OnAdditionalCredits -= OnCreditsAvailableHandlerAsync;
					channel.OnDataReceived -= OnChannelReceiveDataHandlerAsync;
					channel.OnDisconnected -= OnChannelDisconnectedHandlerAsync;
					channel.Dispose();
					_channel = null;
				}

				try
				{
					// Since _channel is already null at this point, CloseAsync sees the channel as
					// not connected and returns without disconnecting or invoking the disconnect
					// callback.
					CloseAsync(default).Wait();
				}
				catch (Exception e)
				{
					Logger.Warn(e, $"Exception closing dynamic channel: {e.Message}");
				}
				// Any exception from the close is logged and teardown still completes before the
				// instance is marked disposed.
				_disposed = true;
			}
		}
	}
}
