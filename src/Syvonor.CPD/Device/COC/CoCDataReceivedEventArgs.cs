using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;

namespace Syvonor.CPD.Device.COC
{
	/// <summary>
	/// Provides arguments for Connection Oriented Channel data received events.
	/// </summary>
	public class CoCDataReceivedEventArgs: EventArgs
    { 

	    /// <summary>
	    /// CoC Channel
	    /// </summary>
	    public ICoChannel Channel { get; }

	    /// <summary>
	    /// Gets the receive status.
	    /// </summary>
	    /// <value>The status.</value>
	    public CoCReceiveStatus Status { get; }

		/// <summary>
		/// The data
		/// </summary>
		public byte[] Data { get; }

	    /// <summary>
	    /// Gets a value indicating whether this instance is success.
	    /// </summary>
	    /// <value><c>true</c> if this instance is success; otherwise, <c>false</c>.</value>
	    public bool IsSuccess => Status == CoCReceiveStatus.Success;

		/// <summary>
		/// Public constructor for a successful receive: data must be non-null and the status is
		/// always Success.
		/// </summary>
		public CoCDataReceivedEventArgs(ICoChannel channel, byte[] data)
	    {
		    Channel = channel ?? throw new ArgumentNullException(nameof(channel));
		    Data = data ?? throw new ArgumentNullException(nameof(data));
		    Status = CoCReceiveStatus.Success;
	    }

	    /// <summary>
	    /// Internal constructor from the lower-layer event. Data is copied only on success; for
	    /// DataTooBig or OutOfReceiverCredits Data stays null, so check IsSuccess before reading
	    /// it.
	    /// </summary>
	    internal CoCDataReceivedEventArgs(ICoChannel channel, DynamicChannelDataReceivedEventArgs nibelungEvent)
	    {
		    if (nibelungEvent == null) throw new ArgumentNullException(nameof(nibelungEvent));
		    Channel = channel ?? throw new ArgumentNullException(nameof(channel));

		    Status = MapStatusCode(nibelungEvent.Status);
		    if (IsSuccess)
		    {
			    Data = nibelungEvent.Data.ToArray();
		    }
	    }

	    /// <summary>
	    /// Any status without a mapping here throws, so a new lower-layer status needs a case added
	    /// before it can reach the application.
	    /// </summary>
	    private static CoCReceiveStatus MapStatusCode(DynamicChannelReceivedStatus nibelungStatus)
	    {
		    switch (nibelungStatus)
		    {
			    case DynamicChannelReceivedStatus.Success:
				    return CoCReceiveStatus.Success;
			    case DynamicChannelReceivedStatus.DataTooBig:
				    return CoCReceiveStatus.DataTooBig;
			    case DynamicChannelReceivedStatus.OutOfReceiverCredits:
				    return CoCReceiveStatus.OutOfReceiverCredits;
			    default:
				    throw new ArgumentOutOfRangeException(nameof(nibelungStatus), nibelungStatus, null);
		    }
	    }

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			// Data is null for failed receives, so it is formatted only after the status check.
			if (!IsSuccess) return $"Error Code: {Status} (Slave PSM: {Channel.SlavePsm})";
			return $"Data: {Data.ToHexString(false)} (Slave PSM: {Channel.SlavePsm})";
		}
	}
}
