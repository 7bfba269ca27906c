/*
 * Turns raw buffers exchanged with a controller into short log descriptions, for two framings:
 * legacy buffers, whose first byte is a command code, and HCI buffers, whose first byte is a
 * packet type. HCI commands and events are read at fixed byte offsets, with 16-bit fields taken
 * through BitConverter, and their opcodes and status codes are named through lookup tables. Three
 * wrapper opcodes carry a legacy command inside HCI traffic. Short buffers get null, a placeholder
 * or a "Malformed"/"Invalid" text rather than an index error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvonor.Communication.Base.HCI;

namespace Syvonor.Communication.Base
{
	public static class DataLogMapper
	{
		/// <summary>
		/// Names legacy command codes. MapLegacyCommandName consults it only after its own special
		/// cases, and a code missing here maps to null.
		/// </summary>
		private static readonly IReadOnlyDictionary<byte, string> LegacyCommands = new Dictionary<byte, string>
		{
			{0x70, "SoftReset"},
			{0x90, "CommandConfigurationGetInfo"},
			{0xA0, "CommandFlashRead"},
			{0xA1, "CommandFlashWrite"},
			{0xA3, "CommandFlashErase"},
			{0xC3, "NrfGetVersion"},
			{0xF3, "GetRssiInformation"},
			{0xF5, "NrfReboot"},
			{0xF2, "CommandPicBootloader"},
			{0xFE, "GetHardwareVersion"},
			{0xFF, "GetFirmwareVersion"},
			{0xF6, "CommandNrfBootloader"},
			{0x14, "CommandAirLink2Specials"},
			{0x03, "CommandGeneralTest"},
			{0x02, "QueryDevice" },
			{0x04, "EraseDevice" },
			{0x05, "WriteProgramData" },
			{0x07, "ReadProgramData" },
			{0x08, "ResetBootloader" }
		};
		
		/// <summary>
		/// An HCI command or Command Complete event using one of these opcodes is logged under the
		/// legacy command it carries, and a Command Status event under the wrapper's hex value.
		/// </summary>
		private const ushort LegacyCommand = 0xFC00;
		private const ushort LegacyPicCommand = 0xFD00;
		private const ushort LegacyJalvivikCommand = 0xFE00;

		/// <summary>
		/// Legacy send buffers hold the command code at index 0 and data from index 2, and fewer
		/// than two bytes give null. Example: {0x70, 0x00} leaves no data byte and maps to
		/// "SoftReset".
		/// </summary>
		public static string SendLegacy(byte[] buffer)
		{
			return buffer.Length > 1 ? MapLegacyCommandName(buffer[0], buffer, 2) : null;
		}

		/// <summary>
		/// Byte 1 is the reply status, appended only for buffers of three or more bytes: 1 reads as
		/// ACK and any other value as NACK. Example: {0xFF, 0x01, 0x00} gives "GetFirmwareVersion -
		/// ACK", and an unknown code leaves just " - ACK".
		/// </summary>
		public static string ReceiveLegacy(byte[] buffer)
		{
			if (buffer.Length > 1)
			{
				var message = MapLegacyCommandName(buffer[0], buffer, 2);

				if (buffer.Length > 2)
				{
					var status = buffer[1];
					message += " - " + (status == 1 ? "ACK" : "NACK");
				}

				return message;
			}

			return "<empty>"; // We need to log even if there is no data
		}

		/// <summary>
		/// Only command packets are decoded further. ACL data gets a fixed label, any other type
		/// gets its hex value, and buffers under two bytes give null.
		/// </summary>
		public static string SendHci(byte[] buffer)
		{
			if (buffer.Length > 1)
			{
				var packetType = (HciPacketType)buffer[0];
				switch (packetType)
				{
					case HciPacketType.Command:
						return ParseHciCommand(buffer);
					case HciPacketType.ACLData:
						return "HCI Data";
					default:
						return $"Unknown HCI packet type 0x{buffer[0]:X}";
				}
			}

			return null;
		}

		/// <summary>
		/// Only events are decoded. The other known packet types get fixed labels, while an unknown
		/// type or a buffer under two bytes gives null.
		/// </summary>
		public static string ReceiveHci(byte[] buffer)
		{
			if (buffer.Length > 1)
			{
				var packetType = (HciPacketType)buffer[0];
				switch (packetType)
				{
					case HciPacketType.ACLData:
						return "Data ...";
					case HciPacketType.SynchronousData:
						return "Synchronous Data ...";
					case HciPacketType.Command:
						return "Command ...";
					case HciPacketType.Event:
						return ReceiveHciEvent(buffer);
				}
			}

			return null;
		}

		private static string MapLegacyCommandName(byte legacyOpcode, byte[] buffer, int startOfDataIndex)
		{
			// The data byte is read only when at least two bytes remain from startOfDataIndex.
			// Example: with start 2, a 4-byte buffer gives buffer[2] and a 3-byte buffer gives
			// null.
			var data = buffer.Length - startOfDataIndex <= 1 ? (byte?)null : buffer[startOfDataIndex];

			// These cases are checked before the table, so 0x14 with data 1 or 3 gets an LED name
			// instead of its table entry. Other data values fall through, and 0xED with other data
			// maps to null because the table has no 0xED.
			switch (legacyOpcode)
			{
				case 0x14 when data == 1:
					return "SetLedPattern(test)";
				case 0x14 when data == 3:
					return "SetLedPattern";
				case 0xED when data == 3:
					return "SetLed(test)";
			}

			return LegacyCommands.TryGetValue(legacyOpcode, out var name) ? name : null;
		}

		private static string MapHciStatusCode(byte statusCode)
		{
			return HciStatusCodeMap.TryGetValue(statusCode, out var name) ? name : "Unknown";
		}

		/// <summary>
		/// Byte 0 is the packet type and bytes 1 and 2 are the opcode. An opcode missing from
		/// HciOpcodeMap is reported in hex before the wrapper check, so a wrapper opcode is
		/// unpacked only if the map holds it.
		/// </summary>
		private static string ParseHciCommand(byte[] buffer)
		{
			if (buffer.Length < 3)
			{
				return "Invalid HCI Command buffer";
			}

			var opcode = BitConverter.ToUInt16(buffer, 1);
			var opcodeName = MapHciOpcode(opcode);

			if (opcodeName == null)
			{
				return $"Unknown HCI command: 0x{opcode:X4}";
			}

			switch (opcode)
			{
				case LegacyCommand:
				case LegacyPicCommand:
				case LegacyJalvivikCommand:
					// The legacy code sits at index 4 with data from index 6. When the table has
					// no name for it, the result is null, not the wrapper name.
					if (buffer.Length > 4)
					{
						return MapLegacyCommandName(buffer[4], buffer, 6);
					}
					break;
			}

			return opcodeName;
		}

		private static string MapHciOpcode(ushort opcode)
		{
			return HciOpcodeMap.TryGetValue(opcode, out var name) ? name : null;
		}

		private static string ReceiveHciEvent(byte[] buffer)
		{
			if (buffer.Length < 3)
			{
				return "Invalid HCI Event buffer";
			}

			// Byte 1 is the event code, and each parser below reads its fields from index 3 on. An
			// unhandled code prints its enum name, or its number if the enum has none.
			var evt = (HciEvent)buffer[1];

			switch (evt)
			{
				case HciEvent.CommandComplete:
					return ParseCommandCompleteEvent(buffer);
				case HciEvent.CommandStatus:
					return ParseCommandStatusEvent(buffer);
				case HciEvent.NumberOfCompletedPackets:
					return ParseNumberOfCompletedPackets(buffer);
				case HciEvent.LeMetaEvent:
					return ParseLeMetaEvent(buffer);
				case HciEvent.DisconnectionComplete:
					return ParseDisconnectionCompleteEvent(buffer);
				case HciEvent.EncryptionChange:
					return ParseEncryptionChangeEvent(buffer);
				case HciEvent.VendorEvent:
					return ParseVendorEvent(buffer);
				default:
					return $"HCI Event: {evt}";
			}
		}

		/// <summary>
		/// Needs five bytes: the vendor sub-code is at index 3 and, for AFH data, the AFH type at
		/// index 4, which prints as a number when it is outside AfhEventType.
		/// </summary>
		private static string ParseVendorEvent(byte[] buffer)
		{
			if (buffer.Length > 4)
			{
				var vendorEvent = (KnownVendorEvent)buffer[3];
				switch (vendorEvent)
				{
					case KnownVendorEvent.ProximityBeaconEvent:
						return "Vendor Event - Proximity Beacon";
					case KnownVendorEvent.AfhDataEvent:
						var type = (AfhEventType) buffer[4];
						return $"Vendor Event - AFH Data: {type}";
				}
			}

			return "Vendor Event";
		}

		private static string ParseEncryptionChangeEvent(byte[] buffer)
		{
			if (buffer.Length < 7)
			{
				return "Malformed Encryption Change Event";
			}

			// Layout: status at 3, handle at 4..5, then enabled at 6.
			var handle = BitConverter.ToUInt16(buffer, 4);
			var enabled = MapEncryptionEnable(buffer[6]);

			return $"Encryption Change Event. Handle: {handle}, Enabled: {enabled}";
		}

		/// <summary>
		/// Values 1 and 3 both print as ON BR/EDR, 2 as ON LE, and anything above 3 as Unknown.
		/// </summary>
		private static string MapEncryptionEnable(byte enabled)
		{
			switch (enabled)
			{
				case 0:
					return "OFF";
				case 1:
				case 3:
					return "ON BR/EDR";
				case 2:
					return "ON LE";
				default:
					return "Unknown";
			}
		}

		private static string ParseNumberOfCompletedPackets(byte[] buffer)
		{
			// Byte 3 is the handle count, followed by 4 bytes per handle: the handle, then the
			// packet count. Example: a count of 2 needs at least 12 bytes, reading 4 to 7 and 8 to
			// 11. Being one byte short discards the parsed entries and reports the event as
			// malformed, and a count of 0 prints an empty list.
			if (buffer.Length > 3)
			{
				var numberOfHandles = buffer[3];
				var index = 4;

				var data = new List<string>();

				for (var i = 0; i < numberOfHandles; i++)
				{
					if (buffer.Length - index < 4)
					{
						return "Malformed Number Of Completed Packets Event";
					}

					var connection = BitConverter.ToUInt16(buffer, index);
					var packets = BitConverter.ToUInt16(buffer, index + 2);
					index += 4;
					data.Add($"Handle: {connection}, Free: {packets}");
				}

				var s = string.Join(", ", data);
				return $"Number Of Completed Packets Event: {s}";
			}
			return "Malformed Number Of Completed Packets Event";
		}

		private static string ParseLeMetaEvent(byte[] buffer)
		{
			if (buffer.Length < 4)
			{
				return "Malformed LE Meta Event";
			}

			var subEvent = (HciLeMetaEvent) buffer[3];

			return "LE Meta Event. SubEventCode: " + subEvent;
		}

		/// <summary>
		/// Status is at index 3, the handle at 4 and 5, and the reason at 6. The reason byte is
		/// named through the same status table.
		/// </summary>
		private static string ParseDisconnectionCompleteEvent(byte[] buffer)
		{
			if (buffer.Length < 7)
			{
				return "Malformed Disconnection Complete Event";
			}
			var status = buffer[3];
			var handle = BitConverter.ToUInt16(buffer, 4);
			var reason = buffer[6];

			var statusString = MapHciStatusCode(status);
			var reasonString = MapHciStatusCode(reason);
			return $"Disconnection Complete Event. Handle: {handle}, Status: {statusString}, Reason: {reasonString}";
		}

		private static string ParseCommandStatusEvent(byte[] buffer)
		{
			if (buffer.Length < 7)
			{
				return "Malformed Command Status Event";
			}

			// Status is at index 3, the free command buffer count at 4, and the opcode at 5 and 6.
			var status = buffer[3];
			var numOpCodes = buffer[4];
			var command = BitConverter.ToUInt16(buffer, 5);
			switch (command)
			{
				case LegacyCommand:
				case LegacyPicCommand:
				case LegacyJalvivikCommand:
					// Always true after the length check of 7; the event carries no legacy opcode,
					// so the wrapping opcode is logged with its status.
					if (buffer.Length > 6)
					{
						return $"Command Status Event - 0x{command:X4}, Status: {MapHciStatusCode(status)}, Free Command buffers: {numOpCodes}";
					}

					break;
			}

			// Other opcodes are named through HciOpcodeMap, and unknown ones are shown in hex.
			var commandString = MapHciOpcode(command);

			if (commandString == null)
			{
				return $"Command Status Event - Unknown command : 0x{command:X4}";
			}

			var statusString = MapHciStatusCode(status);

			return $"Command Status Event - {commandString}, Status: {statusString}, Free Command buffers: {numOpCodes}";
		}

		private static string ParseCommandCompleteEvent(byte[] buffer)
		{
			if (buffer.Length < 6)
			{
				return "Malformed Command Complete Event";
			}

			// The free buffer count is at index 3 and the opcode at 4 and 5. For a wrapper opcode
			// with a seventh byte, the legacy code at index 6 decides the result, even when its
			// name is null and even if HciOpcodeMap lacks the wrapper. A 6-byte buffer falls back
			// to the map lookup.
			var numOpCodes = buffer[3];
			var command = BitConverter.ToUInt16(buffer, 4);
			switch (command)
			{
				case LegacyCommand:
				case LegacyPicCommand:
				case LegacyJalvivikCommand:
					if (buffer.Length > 6)
					{
						return MapLegacyCommandName(buffer[6], buffer, 7);
					}
					break;
			}

			var commandString = MapHciOpcode(command);

			if (commandString == null)
			{
				return $"Command Complete Event - Unknown command : 0x{command:X4}";
			}

			return $"Command Complete Event - {commandString}, Free Command buffers: {numOpCodes}";
		}
	
		private enum KnownVendorEvent
		{
			ProximityBeaconEvent = 0xFC,
			AfhDataEvent = 0xFE
		}

		private enum AfhEventType
		{
			NumberOfLostPackages = 1,
			NumberOfConnections = 2,
			NumberOfHighNoiseSamples = 3
		}

		private enum HciPacketType
		{
			Command = 1,
			ACLData = 2,
			SynchronousData = 3,
			Event = 4
		}

		/// <summary>
		/// Names HCI status bytes for both status and disconnection reason fields. MapHciStatusCode
		/// turns unlisted codes into Unknown.
		/// </summary>
		private static readonly Dictionary<byte, string> HciStatusCodeMap = new Dictionary<byte, string>
		{
			{ 0x00, "Success" },
			{ 0x01, "Unknown HCI command" },
			{ 0x02, "Unknown Connection Identifier" },
			{ 0x03, "Hardware Failure" },
			{ 0x04, "Page Timeout" },
			{ 0x05, "Authentication Failure" },
			{ 0x06, "PIN or Key Missing" },
			{ 0x07, "Memory Capacity Exceeded" },
			{ 0x08, "Connection Timeout" },
			{ 0x09, "Connection Limit Exceeded" },
			{ 0x0A, "Synchronous Connection Limit to Device Exceeded" },
			{ 0x0B, "ACL Connection Already Exists" },
			{ 0x0C, "HCI Command Disallowed" },
			{ 0x0D, "Connection Rejected Due to Limited Resources" },
			{ 0x0E, "Connection Rejected Due to Security Reasons" },
			{ 0x0F, "Connection Rejected Due to Unacceptable BD_ADDR" },
			{ 0x10, "Connection Accept Timeout Exceeded" },
			{ 0x11, "Unsupported Feature or Parameter Value" },
			{ 0x12, "Invalid HCI Command Parameters" },
			{ 0x13, "Remote User Terminated Connection" },
			{ 0x14, "Remote Device Terminated Connection due to Low Resources" },
			{ 0x15, "Remote Device Terminated Connection due to Power Off" },
			{ 0x16, "Connection Terminated By Local Host" },
			{ 0x17, "Repeated Attempts" },
			{ 0x18, "Pairing Not Allowed" },
			{ 0x19, "Unknown LMP PDU" },
			{ 0x1A, "Unsupported Remote Feature / Unsupported LMP Feature" },
			{ 0x1B, "SCO Offset Rejected" },
			{ 0x1C, "SCO Interval Rejected" },
			{ 0x1D, "SCO Air Mode Rejected" },
			{ 0x1E, "Invalid LMP Parameters / Invalid LL Parameters" },
			{ 0x1F, "Unspecified Error" },
			{ 0x20, "Unsupported LMP Parameter Value / Unsupported LL Parameter Value" },
			{ 0x21, "Role Change Not Allowed" },
			{ 0x22, "LMP Response Timeout / LL Response Timeout" },
			{ 0x23, "LMP Error Transaction Collision" },
			{ 0x24, "LMP PDU Not Allowed" },
			{ 0x25, "Encryption Mode Not Acceptable" },
			{ 0x26, "Link Key cannot be Changed" },
			{ 0x27, "Requested QoS Not Supported" },
			{ 0x28, "Instant Passed" },
			{ 0x29, "Pairing With Unit Key Not Supported" },
			{ 0x2A, "Different Transaction Collision" },
			{ 0x2B, "Reserved" },
			{ 0x2C, "QoS Unacceptable Parameter" },
			{ 0x2D, "QoS Rejected" },
			{ 0x2E, "Channel Classification Not Supported" },
			{ 0x2F, "Insufficient Security" },
			{ 0x30, "Parameter Out Of Mandatory Range" },
			{ 0x31, "Reserved" },
			{ 0x32, "Role Switch Pending" },
			{ 0x33, "Reserved" },
			{ 0x34, "Reserved Slot Violation" },
			{ 0x35, "Role Switch Failed" },
			{ 0x36, "Extended Inquiry Response Too Large" },
			{ 0x37, "Secure Simple Pairing Not Supported By Host" },
			{ 0x38, "Host Busy - Pairing" },
			{ 0x39, "Connection Rejected due to No Suitable Channel Found" },
			{ 0x3A, "Controller Busy" },
			{ 0x3B, "Unacceptable Connection Parameters" },
			{ 0x3C, "Directed Advertising Timeout" },
			{ 0x3D, "Connection Terminated due to MIC Failure" },
			{ 0x3E, "Connection Failed to be Established" },
			{ 0x3F, "MAC Connection Failed" },
			{ 0x40, "Coarse Clock Adjustment Rejected but Will Try to Adjust Using Clock Dragging" },
			{ 0xFF, "Custom General Failure" },
		};

		/// <summary>
		/// Built once at type initialization from CommandOpcode's registered values. Opcodes absent
		/// from it are logged in hex.
		/// </summary>
		private static readonly IDictionary<ushort, string> HciOpcodeMap = CommandOpcode.GetRegisteredOpcodeValues();
	}
}
