using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Logging;

namespace Syvonor.CPD.Device.COC
{
	/// <summary>
	/// Provides arguments for Connection Oriented Channel connection request events.
	/// Allows applications to accept or reject incoming connection requests.
	/// </summary>
	public class CoCConnectionRequestArgs
	{
		private readonly ICoCConnectionAcceptor _acceptor;

		private static ILogger Logger => LogManager.GetLogger<CoCConnectionRequestArgs>();

		/// <summary>
		/// The connection request can come from either a local or remote device (generalizing with the term “device”).
		/// The term “device” refers to the complete physical device upon which a Bluetooth device such as an ETH device is running on.
		/// For example this could be a smart phone, USB Dongle or a host application running on a laptop or tablet.
		/// </summary>
		public IBleDevice Device { get; }

		/// <summary>
		/// Initiator parameters - The local device providing the service.
		/// </summary>
		public SourceCoCConnectionParms Source { get; }

		/// <summary>
		/// Acceptor parameters - The remote device requesting connection to the service.
		/// </summary>
		public CoCConnectionParms Destination { get; }

		/// <summary>
		/// Gets the reject reason.
		/// </summary>
		/// <value>The reject reason.</value>
		public ConnectionRejectReason RejectReason { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is accepted.
		/// </summary>
		/// <value><c>true</c> if this instance is accepted; otherwise, <c>false</c>.</value>
		public bool IsAccepted { get; private set; }


		/// <summary>
		/// Gets a value indicating whether this instance is rejected.
		/// </summary>
		/// <value><c>true</c> if this instance is rejected; otherwise, <c>false</c>.</value>
		public bool IsRejected => RejectReason != ConnectionRejectReason.None;

		/// <summary>
		/// The four arguments are required and checked here, so later members can dereference them
		/// without null checks.
		/// </summary>
		public CoCConnectionRequestArgs(IBleDevice device, ICoCConnectionAcceptor acceptor, SourceCoCConnectionParms sourceCoCParms, 
			CoCConnectionParms destinationParms)
		{
			Device = device ?? throw new ArgumentNullException(nameof(device));
			_acceptor = acceptor ?? throw new ArgumentNullException(nameof(acceptor));
			Source = sourceCoCParms ?? throw new ArgumentNullException(nameof(sourceCoCParms));
			Destination = destinationParms ?? throw new ArgumentNullException(nameof(destinationParms));
			// None is the marker for "not rejected"; IsRejected is derived from it, so a fresh
			// instance is neither accepted nor rejected.
			RejectReason = ConnectionRejectReason.None;
		}

		/// <summary>
		/// Accept the incoming connection, allocating a ICoCChannel to the source dynamic PSM's downstream
		/// then returning CoCChannel and pushing incoming data received on that channel to the same downstream
		/// 
		/// Uses the local Max PDU Size as set by the Destination parameters.
		/// The local device can change its credit count at any time.
		/// </summary>
		/// <param name="sduSize">[23..65535] - Local SDU Size, aka “local MTU”.  When a multi [k-frame] data message is received, this is the reassembled total payload size the the local device can accept.</param>
		/// <param name="initialCredits">[0..65535] - the local device’s initial rx credits, so the remote device knows how much data it can send before stopping to wait for more credits</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>The ICoChannel object which can be used to send L2CAP messages to the remote device/PSM.</returns>
		public Task<ICoChannel> AcceptConnectionAsync(ushort sduSize, ushort initialCredits, 
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Keeps the PDU size the remote side proposed in Destination and only lets the caller
			// pick the SDU size and credits.
			return AcceptConnectionAsync(sduSize, Destination.PduSize, initialCredits, 
				cancellationToken);
		}

		/// <summary>
		/// Accept the incoming connection, allocating a ICoCChannel to the source dynamic PSM's downstream
		/// then returning CoCChannel if any data received on that channel is returned asynchronously on the same downstream.
		/// 
		/// The local device can change its credit count at any time.
		/// </summary>
		/// <param name="sduSize">[23..65535] - Local SDU Size, aka “local MTU”.  When a multi [k-frame] data message is received, this is the reassembled total payload size the the local device can accept.</param>
		/// <param name="pduSize">[23..65535] - Local PDU Size, aka “local MPS”.  Once the SDU is re-assembled, this is the max K-frame payload the local device can accept.</param>
		/// <param name="initialCredits">[0..65535] - the local device’s initial rx credits, so the remote device knows how much data it can send before stopping to wait for more credits</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>The ICoChannel object which can be used to send L2CAP messages to the remote device/PSM.</returns>
		public Task<ICoChannel> AcceptConnectionAsync(ushort sduSize, ushort pduSize, ushort initialCredits,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Passes no callbacks, so received data and credit notices reach only handlers
			// attached to the returned channel later.
			return AcceptConnectionAsync(sduSize, pduSize, initialCredits,
				(CoCDataReceivedDelegate)null, (CoCCreditsAvailableDelegate)null, cancellationToken);
		}

		/// <summary>
		/// Accept the incoming connection, allocating a ICoCChannel to the source dynamic PSM's downstream
		/// then returning CoCChannel and pushing incoming data received on that channel to the same downstream.
		/// 
		/// Uses the local Max PDU Size as set by the Destination parameters.
		/// The local device can change its credit count at any time.
		/// </summary>
		/// <param name="sduSize">[23..65535] - Local SDU Size, aka “local MTU”.  When a multi [k-frame] data message is received, this is the reassembled total payload size the the local device can accept.</param>
		/// <param name="initialCredits">[0..65535] - the local device’s initial rx credits, so the remote device knows how much data it can send before stopping to wait for more credits</param>
		/// <param name="incomingDataCallback">Incoming data callback function. Can be null</param>
		/// <param name="creditsCallback">On credits available callback function. Can be null</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>The ICoChannel object which can be used to send L2CAP messages to the remote device/PSM.</returns>
		public Task<ICoChannel> AcceptConnectionAsync(ushort sduSize, ushort initialCredits,
			CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Same as the four-size overload, but the PDU size is taken from Destination.PduSize.
			return AcceptConnectionAsync(sduSize, Destination.PduSize, initialCredits, 
				incomingDataCallback, creditsCallback, cancellationToken);
		}

		/// <summary>
		/// Accept the incoming connection, allocating a ICoCChannel to the source dynamic PSM's downstream
		/// then returning CoCChannel and pushing incoming data received on that channel to the same downstream.
		/// 
		/// The local device can change its credit count at any time.
		/// </summary>
		/// <param name="sduSize">[23..65535] - Local SDU Size, aka “local MTU”.  When a multi [k-frame] data message is received, this is the reassembled total payload size the the local device can accept.</param>
		/// <param name="pduSize">[23..65535] - Local PDU Size, aka “local MPS”.  Once the SDU is re-assembled, this is the max K-frame payload the local device can accept.</param>
		/// <param name="initialCredits">[0..65535] - the local device’s initial rx credits, so the remote device knows how much data it can send before stopping to wait for more credits</param>
		/// <param name="incomingDataCallback">Incoming data callback function. Can be null</param>
		/// <param name="creditsCallback">On credits available callback function. Can be null</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <returns>The ICoChannel object which can be used to send L2CAP messages to the remote device/PSM.</returns>
		public async Task<ICoChannel> AcceptConnectionAsync(ushort sduSize, ushort pduSize, ushort initialCredits,
			CoCDataReceivedDelegate incomingDataCallback, CoCCreditsAvailableDelegate creditsCallback,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			Logger.LogApiCall($"AcceptConnection(sduSize: {sduSize}, pduSize: {pduSize}, credits: {initialCredits})");

			// Accept and reject are mutually exclusive and one-shot; a second accept or an accept
			// after a reject throws before anything reaches the acceptor.
			if (IsAccepted) throw new InvalidOperationException("Connection already accepted");
			if (IsRejected) throw new InvalidOperationException("Connection already rejected");

			// Both sizes must be at least 23 bytes; the ushort type already caps them at 65535.
			// Zero initial credits is allowed.
			if (sduSize < 23)
				throw new ArgumentOutOfRangeException(nameof(sduSize), $"SDU size must be at least {(ushort)23} bytes");
			if (pduSize < 23)
				throw new ArgumentOutOfRangeException(nameof(pduSize), $"PDU size must be at least {(ushort)23} bytes");

			// The destination channel id is kept, but the local SDU, PDU and credit values replace
			// whatever the request carried.
			var cocChannel = new CoCConnectionParms(Destination.Cid, sduSize, pduSize, initialCredits);
			// Set before awaiting the acceptor, so a failed or cancelled accept still leaves the
			// request marked accepted and it cannot be retried or rejected.
			IsAccepted = true;
			return await _acceptor.AcceptConnectionAsync(Source.Psm, cocChannel, incomingDataCallback, creditsCallback, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Reject incoming connection.
		/// </summary>
		/// <param name="reason">Reason to reject incoming connection.</param>
		public void RejectConnection(ConnectionRejectReason reason)
		{
			Logger.LogApiCall($"RejectConnection(reason: {reason}");

			// Validate reason
			if (!Enum.IsDefined(typeof(ConnectionRejectReason), reason))
				throw new ArgumentException($"Invalid value for {nameof(ConnectionRejectReason)} : '{reason}'");
			// None cannot be used to reject because it is the value that means "not rejected".
			if (reason == ConnectionRejectReason.None)
				throw new ArgumentException($"Must specific value for {nameof(ConnectionRejectReason)} other than {nameof(ConnectionRejectReason.None)}");
			// Rejecting after an accept throws; there is no way to undo an accept.
			if (IsAccepted) throw new InvalidOperationException("Connection already accepted");

			// Repeating a reject with the same reason is a no-op, so the acceptor is told only
			// once; a different reason throws.
			if (IsRejected)
			{
				if (RejectReason == reason) return; // Already rejected with same reason, so ignore call
				throw new InvalidOperationException("Connection already rejected with different reason");
			}

			// Reject connection
			RejectReason = reason;
			_acceptor.RejectConnection(reason);
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			// Accepted is checked first; both states cannot be set at once because each path
			// throws on the other.
			if (IsAccepted)
				return $"Accepted: {nameof(Source)}: {Source}, {nameof(Destination)}: {Destination} (device: {Device.Address})";

			if (IsRejected)
				return $"Rejected: PSM: {Source.Psm} (device: {Device.Address})";

			return $"{nameof(Source)}: {Source}, {nameof(Destination)}: {Destination} (device: {Device.Address})";
		}
	}

}
