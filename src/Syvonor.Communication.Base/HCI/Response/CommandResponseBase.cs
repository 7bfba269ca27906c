/*
 * Holds the fields that HCI command responses share: the opcode, a status byte, optional incoming
 * packet info and a connection handle value. Constructors take the status either as a byte or as
 * an HciErrorCode cast to byte, and -1 stands for no connection handle. StatusMessage formats the
 * status through HciErrorCodeMapper on first use and caches it, and ToString combines all the
 * fields.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
	/// <summary>
	/// Base class for all the command responses, which contains common information sharded by all the command responses.
	/// </summary>
	[ExcludeFromCodeCoverage]
    public abstract class CommandResponseBase
    {
	    /// <summary>
	    /// Filled on the first StatusMessage read; Status never changes after construction, so the
	    /// cached text stays valid.
	    /// </summary>
	    private string _statusMessage;

	    /// <summary>
	    /// Connection handle value
	    /// </summary>
	    public int ConnectionHandleValue { get; }

		/// <summary>
		/// Command
		/// </summary>
		public CommandOpcode Command { get; }

		/// <summary>
		/// HCI Status
		/// </summary>
		public byte Status { get; }

		/// <summary>
		/// Packet info.
		/// </summary>
		public IncomingPacketInfo PacketInfo { get; protected set; }

		/// <summary>
		/// Was the command successful
		/// </summary>
		public virtual bool IsSuccess
		{
			[DebuggerStepThrough]
			get { return Status == 0; }
		}



		/// <summary>
		/// HCI Status Message
		/// </summary>
		public virtual string StatusMessage
		{
			[DebuggerStepThrough]
			get
			{
				// Example: Status 0x08 gives "Connection Timeout (0x8)"; an unmapped 0x70 gives
				// "Unknown HCI Error (0x70) (0x70)", because the mapper's unknown text already
				// includes the hex value.
				return _statusMessage ?? (_statusMessage = string.Format("{0} (0x{1:X})",
					                           HciErrorCodeMapper.MapErrorCodeToString(Status), Status));
			}
		}

		public string PacketInfoString
		{
			[DebuggerStepThrough]
			get
			{
				// PacketInfo can be null, for instance in responses built only from a status, so a
				// placeholder is shown instead.
				if (PacketInfo != null)
					return PacketInfo.ToString();
				return "<no packet info>";
			}
		}

		protected CommandResponseBase(CommandOpcode command, byte status, IncomingPacketInfo packetInfo)
		{
			Command = command;
			Status = status;
			PacketInfo = packetInfo;
			ConnectionHandleValue = -1;
		}

		protected CommandResponseBase(CommandOpcode command, byte status, IncomingPacketInfo packetInfo, int connectionHandleValue)
		{
			Command = command;
			Status = status;
			PacketInfo = packetInfo;
			ConnectionHandleValue = connectionHandleValue;
		}

		protected CommandResponseBase(CommandOpcode command, HciErrorCode status, IncomingPacketInfo packetInfo)
		{
			Command = command;
			Status = (byte)status;
			PacketInfo = packetInfo;
			ConnectionHandleValue = -1;
		}

		protected CommandResponseBase(CommandOpcode command, HciErrorCode status, IncomingPacketInfo packetInfo, int connectionHandleValue)
		{
			Command = command;
			Status = (byte)status;
			PacketInfo = packetInfo;
			ConnectionHandleValue = connectionHandleValue;
		}

		protected CommandResponseBase(CommandResponseBase from)
		{
	        if (from == null)
	        {
		        throw new System.ArgumentNullException(nameof(from));
	        }

	        Command = from.Command;
			Status = from.Status;
			PacketInfo = from.PacketInfo;
			// The copy does not take over the source's ConnectionHandleValue; it resets to -1.
			ConnectionHandleValue = -1;
		}

		public override string ToString()
		{
			return $"{nameof(CommandResponseBase)}: [{nameof(Command)}: {Command}, {nameof(Status)}: {StatusMessage}, {nameof(IsSuccess)}: {IsSuccess}  ({PacketInfoString}), {nameof(ConnectionHandleValue)}: {ConnectionHandleValue}]";
		}
	}
}
