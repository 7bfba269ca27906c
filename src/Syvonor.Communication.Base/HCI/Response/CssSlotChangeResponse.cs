/*
 * Response to the vendor set-connection-slot command. A success carries the connection handle and
 * slot index and copies the handle's value into ConnectionHandleValue. A failure carries only a
 * nonzero status and is built from an error code or a failed command status through the private
 * constructor, which rejects zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
	[ExcludeFromCodeCoverage]
	public class CssSlotChangeResponse : CommandResponseBase
	{
		public ConnectionHandle ConnectionHandle { get; }
		public ushort SlotIndex { get; }

		public CssSlotChangeResponse(ConnectionHandle connectionHandle, ushort slotIndex) 
            : base(CommandOpcode.VendorCssSetConnSlotCommand, HciErrorCode.Success, null, connectionHandle.Value)
		{
			ConnectionHandle = connectionHandle;
			SlotIndex = slotIndex;
		}

		/// <summary>
		/// Private so that failure instances come only from the factories; ConnectionHandle and
		/// SlotIndex are left unset.
		/// </summary>
		CssSlotChangeResponse(byte status)
            : base(CommandOpcode.VendorCssSetConnSlotCommand, status, null)
        {
			if (status == 0)
            {
	            throw new ArgumentException("status <> 0 expected", nameof(status));
            }
        }

	    public static CssSlotChangeResponse CreateErrorResponse(HciErrorCode errorCode)
	    {
		    if (errorCode == HciErrorCode.Success)
		    {
			    throw new ArgumentException("status <> 0 expected", nameof(errorCode));
		    }

		    return new CssSlotChangeResponse((byte)errorCode);
	    }

	    public static CssSlotChangeResponse CreateResultFailure(CommandStatusResponse response)
	    {
		    if (response == null)
		    {
			    throw new ArgumentNullException(nameof(response));
		    }

		    if (response.IsSuccess)
		    {
			    throw new ArgumentException("Expected failed response", nameof(response));
		    }

		    return new CssSlotChangeResponse(response.Status);
	    }

		public static CssSlotChangeResponse CreateFromData(byte[] data, int index, IncomingPacketInfo packetInfo)
		{
			// PacketInfo is attached after unpacking because both constructors pass null to the
			// base.
			var commandResponse = StructPack.Unpack<CssSlotChangeResponse>("x(H)H", data, index, typeof(ConnectionHandle));
			commandResponse.PacketInfo = packetInfo;

			return commandResponse;
		}
	}
}
