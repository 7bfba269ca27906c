/*
 * Carries the channel and whether the local side ended the connection to OnDisconnected handlers,
 * built either directly or from the lower-level channel's disconnect event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.L2CAP;

namespace Syvonor.CPD.Device.COC
{
	/// <summary>
	/// Provides arguments for Connection Oriented Channel Disconnected event
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class CoChannelDisconnectEventArgs : EventArgs
    {
		/// <summary>
		/// CoC Channel
		/// </summary>
		public ICoChannel Channel { get; }
		/// <summary>
		/// True when the local host closed the channel, false when the remote slave did.
		/// </summary>
		public bool TerminatedByLocalHost { get; }

		public CoChannelDisconnectEventArgs(ICoChannel channel, bool terminatedByLocalHost)
		{
			Channel = channel ?? throw new ArgumentNullException(nameof(channel));
			TerminatedByLocalHost = terminatedByLocalHost;
		}

		internal CoChannelDisconnectEventArgs(ICoChannel channel, ConnectionOrientedChannelDisconnectEventArgs nibelungDisconnectEventArgs)
		{
			if (nibelungDisconnectEventArgs == null) throw new ArgumentNullException(nameof(nibelungDisconnectEventArgs));
			Channel = channel ?? throw new ArgumentNullException(nameof(channel));
			// The lower-level flag is inverted: TerminatedBySlave true gives false here, and false
			// gives true.
			TerminatedByLocalHost = !nibelungDisconnectEventArgs.TerminatedBySlave;
		}

		public override string ToString()
		{
			return $"Slave PSM: {Channel.SlavePsm}, {nameof(TerminatedByLocalHost)}: {TerminatedByLocalHost}";
		}
	}
}
