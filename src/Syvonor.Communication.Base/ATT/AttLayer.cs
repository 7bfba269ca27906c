/*
 * Implements the ATT protocol layer over the L2CAP ATT channel. Outgoing requests are serialized
 * per connection by a semaphore, registered as waiters keyed by expected response opcode and
 * connection handle, sent through L2CAP, and then awaited with a send timeout scaled to the
 * load-balancer queue length. Incoming channel data passes through a dynamic dispatcher to
 * IncomingAttPacketHandlerAsync. That method completes the matching waiter for error and client
 * responses, forwards notifications and indications to the connection's ATT controller, and hands
 * other requests to MTU exchange, the GATT server or a Request-Not-Supported reply. A response
 * timeout invalidates the connection's ATT state, so later sends throw and incoming data is
 * dropped; a disconnect cancels every waiter for that connection.
 */
#pragma warning disable 1591

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.ATT;
using Syvonor.ATT.Exceptions;
using Syvonor.ATT.Exceptions.Response;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LoadBalancer;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.Communication.Base.ATT
{
	/// <summary>
	/// The following diagram describes each layer's operation on a particular connection with native radio:
	///
	///			Connection Handle n	  (allocated  by the radio  hardware during connection)
	///			       		|
	///			       		v
	///				  (Connection.cs)
	///			       		|
	///			       		v
	///	 Radio 1 			v			   Radio 2
	///	+----------+							   +----------+
	///	|          |........			........  |          |
	///	|   ATT    |       :			:         |   ATT    |
	///	|          |		:			:	      |          |
	///	+----------+		:			:		  +----------+
	///	|          |		v			v	      |          |
	///	|  L2CAP   |	 Attach			 Attach   |  L2CAP   |
	///	|          |	channel 		channel   |          |
	///	+----------+	 Id == 4		Id == 4  +----------+
	///	|          |	   :            :       |          |
	///	|    HCI   |      v            v       |    HCI   |
	///	|          |    Attach       Attach    |          |
	///	+----------+   data        data      	+----------+
	///	|          |  by HCI       by HCI      |          |
	///	|  LLP     |  Connection   Connection  |  LLP     |
	///	|          |  Handle       Handle      |          |
	///  +----------+   :            :   	    +----------+
	///  |######### |   v            v 		|########  |
	///	|    TX    |'Connection'  'Connection' |    TX    |
	///	+----------+    Handle      Handle 	+----------+
	/// 	:              n		     n
	///		:              |		     |
	///		::::::::::::::::::::::::::::::::::::::::: Air
	///
	/// </summary>
	
	public class AttLayer : IAttLayer, IDisposable
	{
		/// <summary>
		/// Looked up from LogManager on every access rather than cached in a field.
		/// </summary>
		private static ILogger Logger => LogManager.GetLogger<AttLayer>();

		public ServerInitiatedCallback DefaultIndicationHandler
		{
			get { return _defaultIndicationHandler; }
			set
			{
				// A non-null value logs a set; a clear is logged only when a non-null handler is
				// replaced by null, so assigning null over null logs nothing.
				if (value != null)
					Logger.Debug("Default Indication Handler set");
				else if (_defaultIndicationHandler != null)
					Logger.Debug("Default Indication Handler cleared");
				_defaultIndicationHandler = value;
			}
		}

		/// <summary>
		/// An Error Response carries the opcode of the request that failed, while waiters are keyed
		/// by the response opcode they expect. This table bridges the two: for example, an error
		/// for ReadRequest completes the waiter registered under ReadResponse.
		/// </summary>
		private static readonly Dictionary<RequestCommandOpcode, ResponseOpcode> RequestToResponseMap =
			new Dictionary<RequestCommandOpcode, ResponseOpcode>()
			{
				//
				// See Bluetooth Spec (Version 4.0), Vol 3, Part F, Section 3.3.3, Table 3.2
				//
				[RequestCommandOpcode.ExchangeMtuRequest] = ResponseOpcode.ExchangeMtuResponse,
				[RequestCommandOpcode.FindInformationRequest] = ResponseOpcode.FindInformationResponse,
				[RequestCommandOpcode.FindByTypeValueRequest] = ResponseOpcode.FindByTypeValueResponse,
				[RequestCommandOpcode.ReadByTypeRequest] = ResponseOpcode.ReadByTypeResponse,
				[RequestCommandOpcode.ReadRequest] = ResponseOpcode.ReadResponse,
				[RequestCommandOpcode.ReadBlobRequest] = ResponseOpcode.ReadBlobResponse,
				[RequestCommandOpcode.ReadMultipleRequest] = ResponseOpcode.ReadMultipleResponse,
				[RequestCommandOpcode.ReadMultipleVariableRequest] = ResponseOpcode.ReadMultipleVariableResponse,
				[RequestCommandOpcode.ReadByGroupTypeRequest] = ResponseOpcode.ReadByGroupTypeResponse,
				[RequestCommandOpcode.WriteRequest] = ResponseOpcode.WriteResponse,
				[RequestCommandOpcode.PrepareWriteRequest] = ResponseOpcode.PrepareWriteResponse,
				[RequestCommandOpcode.ExecuteWriteRequest] = ResponseOpcode.ExecuteWriteResponse,
			};

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool IsServerInitiatedCommand(RequestCommandOpcode opcode)
		{
			// Notifications and indications are pushed by the peer without a prior request, so
			// they are routed to the controller instead of completing a waiter.
			switch (opcode)
			{
				case RequestCommandOpcode.HandleValueNotification:
				case RequestCommandOpcode.HandleValueIndication:
					return true;
			}
			return opcode == RequestCommandOpcode.MultipleHandleValueNotification;
		}

		//
		// Members
		//
		private readonly IHciEvents _hciEvents;
		private readonly IConnectionList _connectionList;
		private readonly IL2CapChannel _l2CapChannel;
		private readonly IGattServer _gattServer;
		private readonly IGattServerInternal _gattServerInternal;
		private readonly IWaitForL2CapResponseFactory _waitForL2CapResponseFactory;
		private readonly IDataLoadBalancer _loadBalancer;
		private readonly IAttDynamicDispatcher _attDynamicDispatcher;

		/// <summary>
		/// Only stored and logged by the property above.
		/// </summary>
		private ServerInitiatedCallback _defaultIndicationHandler;

		/// <summary>
		/// Taken from the options once at construction; it bounds the whole wait for a response and
		/// is the per-queued-packet unit of the send timeout.
		/// </summary>
		private readonly TimeSpan _attCommandResponseTimeout;
		/// <summary>
		/// Holds the pending waiters per connection and response opcode; filled by GetResponseWait
		/// and drained by incoming responses, timeouts, cancellations and disconnects.
		/// </summary>
		private readonly L2CapResponseQueue<ResponseOpcode> _attResponseQueue;

		private readonly AttErrorCodeToExceptionMapper _attErrorCodeToExceptionMapper;
		private readonly CancellationTokenSource _cts;
		/// <summary>
		/// One SemaphoreSlim(1, 1) per connection handle, so at most one request awaiting a
		/// response is in flight per connection; this is what allows responses to be matched by
		/// opcode alone.
		/// </summary>
		private readonly ConcurrentDictionary<ConnectionHandle, SemaphoreSlim> _attLocks;
		private bool _disposed;

		//
		// Constants
		//
		private const byte AttPDUCommandFlag = 0x40;

		public AttLayer(IHciEvents hciEvents,
						IL2CapLayer l2CapLayer,
						IConnectionList connectionList,
						NibelungOptions options,
						IGattServer gattServer,
						IWaitForL2CapResponseFactory waitForL2CapResponseFactory,
						IDataLoadBalancer loadBalancer)
		{
			if (l2CapLayer == null) throw new ArgumentNullException(nameof(l2CapLayer));
			if (options == null) throw new ArgumentNullException(nameof(options));

			_hciEvents = hciEvents ?? throw new ArgumentNullException(nameof(hciEvents));
			_connectionList = connectionList ?? throw new ArgumentNullException(nameof(connectionList));
			_gattServer = gattServer ?? throw new ArgumentNullException(nameof(gattServer));

			// The server receives a reference to this layer only if it implements
			// IGattServerInternal; otherwise HandleSlaveGattServerRequest always returns false and
			// peer requests fall through to the unsupported path.
			_gattServerInternal = _gattServer as IGattServerInternal;
			_gattServerInternal?.InitAttLayer(this);

			_waitForL2CapResponseFactory = waitForL2CapResponseFactory ?? throw new ArgumentNullException(nameof(waitForL2CapResponseFactory));
			_loadBalancer = loadBalancer ?? throw new ArgumentNullException(nameof(loadBalancer));
			_attDynamicDispatcher = new AttDynamicDispatcher();
			// Every packet the dispatcher accepts ends up in IncomingAttPacketHandlerAsync.
			_attDynamicDispatcher.OnPacketDispatchAsync = IncomingAttPacketHandlerAsync;
			Logger.Debug("Instantiating {0}()", nameof(AttLayer));

			_attCommandResponseTimeout = options.AttCommandResponseTimeout;

			_attErrorCodeToExceptionMapper = new AttErrorCodeToExceptionMapper();

			_attResponseQueue = new L2CapResponseQueue<ResponseOpcode>();
			
			// Subscribes to the fixed ATT channel id; L2CapChannelOnDataReceived still checks the
			// id of each delivery.
			_l2CapChannel = l2CapLayer.SubscribeToChannel((ushort)L2CapChannels.Att);
			_l2CapChannel.OnDataReceivedCallback = L2CapChannelOnDataReceived;

			//
			// Catch Disconnected events so we can cancel waiting-for-response threads
			// When the device disconnected before a response was received - otherwise we
			// just keep waiting for the full response timeout and yes, on this narrow but
			// important case that would be a problem because the response will never arrive.
			//
			_hciEvents.OnDisconnect += OnDisconnectAsync;

			//
			// Cancellation is supported when send to the Radio.
			//
			_cts = new CancellationTokenSource();
			_attLocks = new ConcurrentDictionary<ConnectionHandle, SemaphoreSlim>();
			Logger.Debug("ATT Layer started with ATT Command Response Timeout: {0}", _attCommandResponseTimeout);
		}

		public bool IsInvalidatedAtt(ConnectionHandle connectionHandle)
		{
			// A handle with no known connection counts as invalidated, so sends on a closed handle
			// throw AttLayerInvalidatedException instead of waiting for a response.
			var connection = (IConnectionEx)_connectionList.TryGetConnection(connectionHandle);
			if (connection == null)
			{
				Logger.Error($"{nameof(IsInvalidatedAtt)}: Cannot find Connection for Connection Handle: {{0}}", connectionHandle);
				return true;
			}
			return connection.AttInvalidated;
		}

		public void EnsureNotInvalidated(ConnectionHandle connectionHandle)
		{
			if (IsInvalidatedAtt(connectionHandle))
				throw new AttLayerInvalidatedException();
		}

		public void InvalidateAtt(ConnectionHandle connectionHandle)
		{
			// Input is deactivated first, so this runs even when the connection can no longer be
			// found.
			_attDynamicDispatcher.DeactivateAttInput(connectionHandle);
			var connection = (IConnectionEx)_connectionList.TryGetConnection(connectionHandle);
			if (connection == null)
			{
				Logger.Error($"{nameof(InvalidateAtt)}: Cannot find Connection for Connection Handle: {{0}}", connectionHandle);
				return;
			}
			connection.AttInvalidated = true;
		}

		/// <summary>
		/// Synchronous counterpart of SendAttCommandAsync: it takes the per-connection lock,
		/// registers the waiter, sends, and blocks until the response, an error response, a
		/// disconnect or a timeout completes the waiter.
		/// </summary>
		public virtual T SendAttCommand<T>(ResponseOpcode responseOpcode, ConnectionHandle connectionHandle, byte[] data, AttributeHandle? attributeHandle) where T : AttResponseBase
		{
			if (Logger.IsDebugEnabled)
				Logger.Debug("SendAttCommand(Response-Opcode: {0}, Connection Handle: {1}, Data: {2})", responseOpcode, connectionHandle, data.ToHexString(false));
			
			var ct = _cts.Token;
			var attLock = _attLocks.GetOrAdd(connectionHandle, new SemaphoreSlim(1, 1));
			try
			{
				// Disposing the layer cancels this token, which aborts a blocked wait for the
				// lock.
				attLock.Wait(ct);
				// The waiter is registered before sending, so a response that arrives quickly
				// still finds it in the queue.
				using (var wfr = GetResponseWait(responseOpcode, connectionHandle, attributeHandle))
				{
					_l2CapChannel.Send(connectionHandle, data, wfr.SendCompleteIl2CapEvent, false);
					try
					{
						var completeTimeout = _attCommandResponseTimeout;
						var sendTimeout = GetAttCommandSendTimeout(connectionHandle, completeTimeout);
						// The send timeout grows with the connection's queued packets (see
						// GetAttCommandSendTimeout); the complete timeout is the configured
						// response timeout.
						return wfr.Wait<T>(sendTimeout, completeTimeout);
					}
					catch (Exception ex)
					{
						HandleResponseWaitException(ex, responseOpcode, connectionHandle);
						// A timeout invalidates the connection's ATT state and surfaces as
						// AttTimeoutException; any other exception is rethrown with its original
						// stack trace.
						if (ex is L2CapWaitTimeoutException)
						{
							InvalidateAtt(connectionHandle);
							ExceptionDispatchInfo.Capture(new AttTimeoutException(((L2CapWaitTimeoutException)ex).Message)).Throw();
						}
						ExceptionDispatchInfo.Capture(ex).Throw();
						throw;
					}
				}
			}
			finally
			{
				attLock.SafeRelease();
			}

		}

		/// <summary>
		/// Invalidation is checked both before and after acquiring the lock: a request queued
		/// behind one that timed out must see the invalidation set while it was waiting.
		/// </summary>
		public virtual async Task<T> SendAttCommandAsync<T>(
			ResponseOpcode responseOpcode, ConnectionHandle connectionHandle, byte[] data, AttributeHandle? attributeHandle, CancellationToken cancellationToken)
			where T : AttResponseBase
		{
			EnsureNotInvalidated(connectionHandle);

			if (Logger.IsDebugEnabled)
				Logger.Debug("SendAttCommand(Response-Opcode: {0}, Connection Handle: {1}, Data: {2})", responseOpcode, connectionHandle, data.ToHexString(false));

			// The lock wait stops on either caller cancellation or layer disposal; the send and
			// the response wait use only the caller's token.
			var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, cancellationToken);
			var ctLocal = linkedCts.Token;

			var attLock = _attLocks.GetOrAdd(connectionHandle, new SemaphoreSlim(1, 1));
			var lockTaken = false;
			try
			{
				await attLock.WaitAsync(ctLocal).ConfigureAwait(false);
				lockTaken = true;
				EnsureNotInvalidated(connectionHandle);

				using (var wfr = GetResponseWait(responseOpcode, connectionHandle, attributeHandle))
				{
					await _l2CapChannel.SendAsync(
						connectionHandle, data, wfr.SendCompleteIl2CapEvent, false, cancellationToken: cancellationToken).ConfigureAwait(false);
					try
					{
						var completeTimeout = _attCommandResponseTimeout;
						var sendTimeout = GetAttCommandSendTimeout(connectionHandle, completeTimeout);
						return await wfr.WaitAsync<T>(sendTimeout, completeTimeout, cancellationToken).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						// On any failure the load balancer's buffered data for this connection is
						// freed before the error is classified and rethrown.
						_loadBalancer.FreeUpAllDataBuffers(connectionHandle);
						HandleResponseWaitException(ex, responseOpcode, connectionHandle);
						if (ex is L2CapWaitTimeoutException)
						{
							InvalidateAtt(connectionHandle);
							ExceptionDispatchInfo.Capture(new AttTimeoutException(((L2CapWaitTimeoutException)ex).Message)).Throw();
						}
						ExceptionDispatchInfo.Capture(ex).Throw();
						throw;
					}
				}
			}
			finally
			{
				// The flag keeps a cancelled or failed WaitAsync from releasing a semaphore slot
				// it never acquired.
				if (lockTaken)
					attLock.SafeRelease();
				linkedCts.Dispose();
			}
		}

		/// <summary>
		/// Commands without a response take no lock and register no waiter, so they can be sent
		/// while a request on the same connection is still pending.
		/// </summary>
		public virtual void SendAttCommandNoResponse(ConnectionHandle connectionHandle, byte[] data)
		{
			EnsureNotInvalidated(connectionHandle);
			if (Logger.IsDebugEnabled)
				Logger.Debug("SendAttCommandNoResponse(Connection Handle: {0}, Data: {1})", connectionHandle, data.ToHexString(false));
			_l2CapChannel.Send(connectionHandle, data, null, false);
		}

		public virtual async Task SendAttCommandNoResponseAsync(ConnectionHandle connectionHandle, byte[] data, CancellationToken cancellationToken)
		{
			EnsureNotInvalidated(connectionHandle);
			if (Logger.IsDebugEnabled)
				Logger.Debug("SendAttCommandNoResponseAsync(Connection Handle: {0}, Data: {1})", connectionHandle, data.ToHexString(false));
			await _l2CapChannel.SendAsync(
				connectionHandle, data, null, false, cancellationToken: cancellationToken).ConfigureAwait(false);
		}

		public int GetSendQueueSize(ConnectionHandle connectionHandle)
		{
			return _loadBalancer.GetQueueLength(connectionHandle);
		}

		/// <summary>
		/// Registered mappings are used by ErrorResponseHandler when it turns an incoming error
		/// code into an exception.
		/// </summary>
		public void AddAttErrorException(AttErrorCode errorCode, MapAndGetAttException attException)
		{
			_attErrorCodeToExceptionMapper.AddAttErrorException(errorCode, attException);
		}

		/// <summary>
		/// In case the device has a large number of unsent packets (due to congestion)
		/// we need to adapt the send timeout otherwise the ATT layer might time out simply
		/// because the device did not have a chance to receive the request/command.
		/// </summary>
		private TimeSpan GetAttCommandSendTimeout(ConnectionHandle connectionHandle, TimeSpan completeTimeout)
		{
			// Example: with a 3000 ms response timeout and 4 queued packets, 3000 × 4 = 12000 ms.
			// With 0 or 1 queued packets the product (0 or 3000) is raised to the 5000 ms floor,
			// and very large products are capped at int.MaxValue milliseconds.
			var queueLength = _loadBalancer.GetQueueLength(connectionHandle);
			var milliseconds = completeTimeout.TotalMilliseconds;
			var responseTimeout = milliseconds * queueLength;
			if (responseTimeout < 5000)
				responseTimeout = 5000;
			else if (responseTimeout > int.MaxValue)
				responseTimeout = int.MaxValue;

			return TimeSpan.FromMilliseconds(responseTimeout);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private WaitForL2CapResponse GetResponseWait(ResponseOpcode responseOpcode, ConnectionHandle connectionHandle, AttributeHandle? attributeHandle)
		{
			// If registration fails, the new waiter is disposed and the original exception is
			// rethrown with its stack trace, so a failed registration leaves no waiter alive.
			var wfr = _waitForL2CapResponseFactory.Create(connectionHandle, responseOpcode, attributeHandle);
			try
			{
				AddResponseWait(responseOpcode, connectionHandle, wfr);
			}
			catch (Exception ex)
			{
				wfr.Dispose();
				ExceptionDispatchInfo.Capture(ex).Throw();
				throw;
			}
			return wfr;
		}

		private void HandleResponseWaitException(Exception ex, ResponseOpcode responseOpcode, ConnectionHandle connectionHandle)
		{
			// An ATT error response is an expected protocol outcome: it is logged at debug level,
			// and its waiter was already removed when the error packet was matched.
			var exception = ex as AttErrorResponseException;
			if (exception != null)
			{
				Logger.Debug($"ATT Response Exception waiting for command: {{0}} - {{1}} (Attribute Handle: {{2}}) ({nameof(SendAttCommand)}*)",
					responseOpcode, exception.Message, exception.AttributeHandle);
				return;
			}

			Logger.Error(ex, "Exception waiting for command: {0} : {1}", responseOpcode, ex.Message);

			//
			// If a timeout or a cancellation just occurred, force it off otherwise subsequent
			// responses may be lost
			//
			if (ex is L2CapWaitTimeoutException || ex is OperationCanceledException)
			{
				// Only timeouts and cancellations leave the waiter queued, because in those cases
				// no incoming packet removed it.
				Logger.Debug("ATT Timeout. Removing wfr manually");
				// A timed-out or cancelled waiter would otherwise stay queued under its opcode. It
				// would then take the next matching response meant for a later request on the same
				// connection.
				var wfr = FindRemoveWaitResponse(responseOpcode, connectionHandle);
				Logger.Debug($"{nameof(FindRemoveWaitResponse)}: {{0}}",
					wfr == null ? "failed" : "success");
			}
		}

		public bool IsActivatedConnection(ConnectionHandle connectionHandle)
		{
			return _attDynamicDispatcher.IsActivatedConnection(connectionHandle);
		}

		public void ActivateAttInput(ConnectionHandle connectionHandle)
		{
			Logger.Debug($"Activating ATT input dispatcher: {connectionHandle}");
			_attDynamicDispatcher.ActivateAttInput(connectionHandle);
		}

		public void DeactivateAttInput(ConnectionHandle connectionHandle)
		{
			Logger.Debug($"Deactivating ATT input dispatcher: {connectionHandle}");
			_attDynamicDispatcher.DeactivateAttInput(connectionHandle);
		}

		/// <summary>
		/// Delivered by the L2CAP channel callback; it filters by channel and invalidation state
		/// before handing the data to the dispatcher.
		/// </summary>
		private async Task L2CapChannelOnDataReceived(object sender, L2CapDataReceivedArgs args, CancellationToken cancellationToken)
		{
			if (args.ChannelId != (ushort)L2CapChannels.Att)
			{
				Logger.Error($"ATT layer received data not meant for the ATT layer: {{0}}", args.ChannelId);
				return;
			}

			//
			// If the connection is currently disconnecting (or already disconnected)
			// we just drop data on the floor. This is normal in such cases!
			//
			if (IsActivatedConnection(args.ConnectionHandle) &&
				IsInvalidatedAtt(args.ConnectionHandle))
			{
				Logger.Warn($"ATT layer of connection handle {args.ConnectionHandle} invalidated, dropping data");
				return;
			}

			await _attDynamicDispatcher.DispatchAttDataAsync(args.ConnectionHandle, args.Data, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Error Response layout: byte 0 is the error opcode, byte 1 the failed request opcode,
		/// bytes 2–3 the attribute handle read with BitConverter, and byte 4 the error code, so at
		/// least 5 bytes are needed.
		/// </summary>
		private AttErrorResponseException ErrorResponseHandler(byte[] packet, ConnectionHandle connectionHandle)
		{
			if (packet.Length < 5)
				throw new AttException("Invalid packet size (ErrorResponse)");
			var attOpcode = (RequestCommandOpcode)packet[1];
			var errorCode = (AttErrorCode)packet[4];
			ushort rawAttributeHandle = BitConverter.ToUInt16(packet, 2);

			//
			// See BCore Spec V5.0: Vol 3, Part F - 3.4.1.1 Error Response
			//
			// "Some Error codes may be passed together with
			// the value 0x0000 as Attribute Handle to indicate that the Attribute Handle was not applicable
			// in the original request." So in this case we cannot really tell the caller which attribute
			// caused the error.
			//
			// Other errors, "shall return an Error Response with the handle
			// set and the ErrorCode parameter set to the specific reason
			// that prevents the Attribute Value from being returned." - i.e.,
			// we can point to a specific attribute.
			//

			//
			// If the in the error-codes-with-expected-zero-handle situation we return an
			// an actual 'empty' handle - if we could not determine the attribute-handle
			// we return the max value of the handle so users can catch their eyes for it.
			// Because passing zero would constitute an error when creating the exception
			// (this is utmost robust code which should never fail).
			//
			if (ErrorResponseShouldHaveHandleZero(errorCode))
			{
				if (rawAttributeHandle != 0)
				{
					Logger.Warn("Error Response {0} to request: {1} - Expected Handle Zero (0) but got {2}",
						errorCode, attOpcode, rawAttributeHandle);
				}
			}
			else if (rawAttributeHandle == 0)
				Logger.Warn("Error Response {0} to request: {1} - Unexpected Handle Zero (0)", errorCode, attOpcode);

			// Example: a raw handle of 0x0000 becomes AttributeHandle.MaxHandle, whether or not
			// zero was expected; any non-zero raw value is used as is.
			var attHandle = new AttributeHandle(rawAttributeHandle != 0 ? rawAttributeHandle : AttributeHandle.MaxHandle.Value);
			return _attErrorCodeToExceptionMapper.MapErrorCodeToException(errorCode, attOpcode, attHandle, connectionHandle);
		}

		/// <summary>
		/// Runs once per dispatched packet and routes it by opcode: error responses, then
		/// server-initiated notifications or indications, then responses the controller has a
		/// handler for, and finally requests from the peer.
		/// </summary>
		private async Task IncomingAttPacketHandlerAsync(ConnectionHandle connectionHandle, byte[] packet, CancellationToken cancellationToken)
		{
			if (packet.Length < 1)
				throw new InvalidOperationException("Empty ATT packet received");

			//
			// => handle errors
			//
			var opcode = (ResponseOpcode)packet[0];

			if (opcode == ResponseOpcode.ErrorResponse)
			{
				// Only the request opcode is needed to find the waiter here; a packet shorter than
				// 5 bytes then fails inside ErrorResponseHandler and is caught by
				// InvokeErrorResponseHandler, which completes the waiter with an error.
				if (packet.Length < 2)
				{
					Logger.Error("Invalid packet size for ErrorResponse received. Skipping!");
					return;
				}
				var cmdOpcode = (RequestCommandOpcode)packet[1];
				// A request opcode absent from RequestToResponseMap yields
				// default(ResponseOpcode), which finds a waiter only if one was registered under
				// that value.
				var responseOpcode = MapRequestToResponseOpcode(cmdOpcode);

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Error Response received from ATT. RequestOpcode = {0} (0x{1:X}) => Response: {2} (0x{3:X})",
						cmdOpcode, (byte)cmdOpcode, responseOpcode, (byte)responseOpcode);
				}

				var wfr = FindRemoveWaitResponse(responseOpcode, connectionHandle);
				if (wfr == null)
				{
					Logger.Error("Error Response received for Opcode '{0}' (0x{1:X}) but was not waiting for one. Connection Handle: {2}", 
						cmdOpcode, (byte)cmdOpcode, connectionHandle);
					return;
				}
				InvokeErrorResponseHandler(packet, connectionHandle, wfr);
				return;
			}

			//
			// Server Initiated Commands/Requests
			//
			var cmdRequestOpcode = (RequestCommandOpcode)opcode;
			if (IsServerInitiatedCommand(cmdRequestOpcode))
			{
				Logger.Debug($"Server Initiated command received. Opcode = (0x{{0:X}})", opcode);
				await HandleServerInitiatedCommandsAsync(cmdRequestOpcode, packet, connectionHandle, cancellationToken).ConfigureAwait(false);
				return;
			}

			//
			// => Client-initiated attributes
			//
			var controller = GetControllerForHandle(connectionHandle);
			if (controller == null)
			{
				Logger.Error("Cannot find AttController for Connection Handle: {0}", connectionHandle);
				return;
			}
			// The controller decides which opcodes are responses it understands; any opcode
			// without a handler is treated as a request from the peer.
			var responseHandler = controller.GetResponseHandler(opcode);
			if (responseHandler != null)
			{
				var wfr = FindRemoveWaitResponse(opcode, connectionHandle);
				if (wfr == null)
				{
					Logger.Error("Response received but was not waiting for one. Opcode: {0}, Connection Handle: {1}", opcode, connectionHandle);
					return;
				}
				Logger.Debug($"OK Response received from ATT. Opcode = (0x{{0:X}})", opcode);
				// Handler failures are turned into waiter completions, so the waiting sender sees
				// an error instead of a timeout.
				InvokeHandlerWithErrorHandling(responseHandler, packet, wfr, connectionHandle);
			}
			else
			{
				// The controller's negotiated MTU is passed on so the GATT server can size its
				// reply.
				await HandleAttServerRequestAsync(connectionHandle, controller.MtuSize, packet, cancellationToken).ConfigureAwait(false);
			}
		}

		private void InvokeErrorResponseHandler(byte[] packet, ConnectionHandle connectionHandle, WaitForL2CapResponse wfr)
		{
			// Every path signals the waiter: a mapped exception keeps its error code, and any
			// other failure is reported as UnlikelyError.
			try
			{
				var ex = ErrorResponseHandler(packet, connectionHandle);
				wfr.SignalCompleted(new AttResponseError(ex, ex.ErrorCode));
			}
			catch (AttErrorResponseException exception)
			{
				wfr.SignalCompleted(new AttResponseError(exception, exception.ErrorCode));
			}
			catch (Exception ex)
			{
				wfr.SignalCompleted(new AttResponseError(ex, AttErrorCode.UnlikelyError));
			}
		}

		private async Task HandleAttServerRequestAsync(
			ConnectionHandle connectionHandle, ushort attMtuSize, byte[] packet, CancellationToken cancellationToken)
		{
			if (packet.Length == 0)
			{
				await SendAttCommandNoResponseAsync(connectionHandle,
						AttProtocolPacking.AttErrorResponseInvalidPdu(null), cancellationToken).ConfigureAwait(false);
				return;
			}
			// Data queued for this connection in the load balancer is freed before the peer's
			// request is handled.
			_loadBalancer.FreeUpAllDataBuffers(connectionHandle);
			var opcode = (RequestCommandOpcode)packet[0];
			// Handlers are tried in order: MTU exchange, then the GATT server; each returns true
			// once it has taken the packet.
			if (await HandleSlaveMtuExchangeRequestAsync(connectionHandle, opcode, packet, cancellationToken).ConfigureAwait(false))
				return;
			if (HandleSlaveGattServerRequest(connectionHandle, opcode, attMtuSize, packet))
				return;

			//
			// Not Supported
			//
			if ((packet[0] & AttPDUCommandFlag) == AttPDUCommandFlag)
			{
				Logger.Warn("Unhandled Slave ATT request COMMAND received: {0} (0x{1:X}. Packet: {2} - ignoring",
					opcode, (byte)opcode, packet.ToHexString(false));
				return;
			}

			Logger.Warn("Unhandled Slave ATT request received: {0} (0x{1:X}. Packet: {2} - Sending Request-Not-Supported",
				opcode, (byte)opcode, packet.ToHexString(false));
			await SendAttErrorResponseAsync(connectionHandle, opcode,
				AttErrorCode.RequestNotSupported, null, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns true for every Exchange MTU Request, even when it fails, so the request is never
		/// passed on to the GATT server.
		/// </summary>
		private async Task<bool> HandleSlaveMtuExchangeRequestAsync(ConnectionHandle connectionHandle,
			RequestCommandOpcode opcode, byte[] packet, CancellationToken cancellationToken)
		{
			if (opcode != RequestCommandOpcode.ExchangeMtuRequest)
				return false;

			var controller = GetControllerForHandle(connectionHandle);
			if (controller == null)
			{
				Logger.Error("Cannot find AttController for Connection Handle: {0}",
					connectionHandle);
				// If sending the error reply fails, that failure is ignored; the request still
				// counts as handled.
				try
				{
					await SendAttCommandNoResponseAsync(connectionHandle,
						AttProtocolPacking.AttErrorResponseRequestNotSupported(opcode), cancellationToken).ConfigureAwait(false);
				}
				catch (Exception) { }
				return true;
			}
			try
			{
				var responseData = await controller.SlaveInitiatedExchangeMtuSizeAsync(packet, cancellationToken).ConfigureAwait(false);
				await SendAttCommandNoResponseAsync(connectionHandle, responseData, cancellationToken).ConfigureAwait(false);

			}
			catch (Exception ex)
			{
				Logger.Error(ex, "SlaveInitiatedExchangeMtuSize exception: {0}", ex.Message);
				await SendAttCommandNoResponseAsync(connectionHandle,
					AttProtocolPacking.AttErrorResponseRequestNotSupported(opcode), cancellationToken).ConfigureAwait(false);
			}
			return true;
		}

		private bool HandleSlaveGattServerRequest(ConnectionHandle connectionHandle, RequestCommandOpcode opcode, ushort attMtuSize, byte[] packet)
		{
			// Returns false when there is no internal GATT server or when the server does not take
			// the packet.
			return _gattServerInternal?.Query(packet, connectionHandle, attMtuSize) ?? false;
		}

		private IAttController GetControllerForHandle(ConnectionHandle handle)
		{
			var connection = _connectionList.TryGetConnection(handle);
			if (connection == null)
			{
				Logger.Error($"{nameof(GetControllerForHandle)}: Cannot find Connection for Connection Handle: {{0}}", handle);
				return null;
			}

			return connection.GetController<IAttController>();
		}

		/// <summary>
		/// A missing controller usually means the connection has already closed, so the packet is
		/// dropped with a warning.
		/// </summary>
		private async Task HandleServerInitiatedCommandsAsync(RequestCommandOpcode opcode, byte[] packet, ConnectionHandle connectionHandle, CancellationToken cancellationToken)
		{
			var controller = GetControllerForHandle(connectionHandle);
			if (controller == null)
			{
				Logger.Warn($"Controller for Connection Handle {{0}} not found. Has it been closed?", connectionHandle);
				return;
			}
			await controller.HandleServerInitiatedCommandsAsync(opcode, packet, cancellationToken).ConfigureAwait(false);
		}

		private Task OnDisconnectAsync(object sender, DisconnectEventArgs e, CancellationToken cancellationToken)
		{
			// The waiters are taken out and cleared in one call, so responses that arrive later
			// cannot complete them a second time.
			var wfrs = _attResponseQueue.GetClearForConnectionHandle(e.ConnectionHandle);
			Logger.Debug("ATT Layer received Disconnect for Connection Handle: {0}. Pending commands: {1}", e.ConnectionHandle, wfrs.Count);
			foreach (var wfr in wfrs)
			{
				var opcode = wfr.GetOpcode<ResponseOpcode>();
				Logger.Debug("Signalling Command-Cancel to waiting ATT-Wait-For-Response OpCode : {0}", opcode);
				// Each waiter is completed with CommandCanceled, and a failure while signalling
				// one is ignored so the remaining waiters are still released.
				try
				{
					Logger.Warn("Disconnect event received while waiting for ATT response: {0}", opcode);
					wfr.SignalCompleted(new AttResponseError(new AttCommandCanceledException(opcode, e.ConnectionHandle), AttErrorCode.CommandCanceled));
				}
				catch (Exception) { }
			}
			//
			// We do not expect any further answers for this connection, so clean up
			//
			_attResponseQueue.RemoveConnection(e.ConnectionHandle);
			// The GATT server is told about the disconnect only after the pending waiters have
			// been released.
			_gattServerInternal?.OnDeviceDisconnected(e.ConnectionHandle);
			return Task.CompletedTask;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static ResponseOpcode MapRequestToResponseOpcode(RequestCommandOpcode requestOpcode)
		{
			ResponseOpcode response;
			// Returns default(ResponseOpcode) for request opcodes that expect no response.
			return RequestToResponseMap.TryGetValue(requestOpcode, out response) ?
				response : default(ResponseOpcode);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void InvokeHandlerWithErrorHandling(AttResponseHandler handler, byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle)
		{
			InvokeActionWithErrorHandling(() => handler(packet, wfr, connectionHandle), wfr);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void InvokeActionWithErrorHandling(Action action, WaitForL2CapResponse wfr)
		{
			// AttErrorResponseException keeps its own error code; any other exception is reported
			// as UnlikelyError.
			try
			{
				action();
			}
			catch (AttErrorResponseException exception)
			{
				wfr.SignalCompleted(new AttResponseError(exception, exception.ErrorCode));
			}
			catch (Exception ex)
			{
				wfr.SignalCompleted(new AttResponseError(ex, AttErrorCode.UnlikelyError));
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void AddResponseWait(ResponseOpcode responseOpcode, ConnectionHandle connectionHandle, WaitForL2CapResponse wfr)
		{
			_attResponseQueue.AddResponseWait(responseOpcode, connectionHandle, wfr);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private WaitForL2CapResponse FindRemoveWaitResponse(ResponseOpcode opcode, ConnectionHandle connectionHandle)
		{
			return _attResponseQueue.FindRemoveWaitResponse(opcode, connectionHandle);
		}

		private async Task SendAttErrorResponseAsync(ConnectionHandle connectionHandle, 
			RequestCommandOpcode opcode, AttErrorCode errorReason, AttributeHandle? attributeHandle, CancellationToken cancellationToken)
		{
			var packet = AttProtocolPacking.CreateAttErrorResponse(opcode, errorReason, attributeHandle);
			await SendAttCommandNoResponseAsync(connectionHandle, packet, cancellationToken).ConfigureAwait(false);
		}

		//
		// See specification 4.1: Vol 3, Part F 3.4.4.2 Error Response for
		// the rules on this:
		//
		// "Some Error codes may be passed together with
		// the value 0x0000 as Attribute Handle to indicate that the Attribute Handle was not applicable
		// in the original request. Different Error Codes are appropriate depending on whether the
		// attribute is not readable or that there are general authorization or encryption reasons for rejection."
		//
		// In short, handle zero is expected for:
		//
		// * AttErrorCode.InvalidPdu
		// * AttErrorCode.RequestNotSupported
		// * AttErrorCode.InsufficientResources
		//
		// In all other cases an exact handle is expected. In other words:
		//
		// "Other errors, "shall return an Error Response with the handle
		// set and the ErrorCode parameter set to the specific reason
		// that prevents the Attribute Value from being returned." - i.e.,
		// we can point to a specific attribute.
		//

		private static bool ErrorResponseShouldHaveHandleZero(AttErrorCode errorCode)
		{
			// Used only by ErrorResponseHandler to decide whether a zero or a non-zero handle
			// deserves a warning.
			switch (errorCode)
			{
				case AttErrorCode.InvalidPdu:
				case AttErrorCode.RequestNotSupported:
				case AttErrorCode.InsufficientResources:
					return true;
			}
			return false;
		}

		protected virtual void Dispose(bool disposing)
		{
			// The _disposed flag makes repeated calls do nothing. Unsubscribing first stops
			// disconnect handling, and cancelling the token before disposing it aborts any sender
			// blocked on a per-connection lock.
			if (disposing && !_disposed)
			{
				_disposed = true;
				_hciEvents.OnDisconnect -= OnDisconnectAsync;
				_l2CapChannel.Dispose();
				_cts.Cancel();
				_cts.Dispose();
				foreach (var l in _attLocks)
				{
					l.Value.Dispose();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}

#pragma warning restore 1591
