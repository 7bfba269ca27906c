/*
 * Turns AirLink opcode bytes into readable names for logging. Received opcodes are looked up only
 * in OpcodeTextMap and give null when unknown. Sent opcodes first go through special cases, some
 * of which read the following bytes for a sub-opcode or a flash address. They then fall back to
 * the same table and finally to a hex string.
 */
using System;
using System.Collections.Generic;

namespace Syvonor.NoahLink
{
	public static class AirLinkOpcodeMap
	{
		/// <summary>
		/// Entries with a parenthetical carry a second name for the same byte value.
		/// </summary>
		private static readonly IReadOnlyDictionary<byte, string> OpcodeTextMap = new Dictionary<byte, string>
		{
			{ 1, "GetHugeTxBuffer" },
			{ 2, "SetHugeTxBuffer (or bl: QueryDevice)" },
			{ 3, "GetLargeRxBuffer (or bl: CommandGeneralTest)" },
			{ 4, "SetExternalRxBuffer (or bl: EraseDevice)" },
			{ 5, "SetInternalRxBuffer (or bl: WriteProgramData)" },
			{ 6, "GetTxBuffer" },
			{ 7, "SendBuffer1 (or bl: ReadProgramData)" },
			{ 8, "SendBuffer2 (or bl: ResetBootloader)" },
			{ 9, "GetInternalTxBuffer" },
			{ 18, "SetBuffer" },
			{ 20, "CommandAirLink2Specials" },
			{ 32, "FswConnected" },
			{ 33, "FswDisconnected" },
			{ 34, "GetBuffer" },
			{ 50, "Connected" },
			{ 51, "ConnectedDone" },
			{ 52, "TransmitClear" },
			{ 53, "TransmitDoneDebug" },
			{ 82, "Write" },
			{ 112, "SoftReset" },
			{ 114, "GotoFittingMode" },
			{ 130, "LowLevelCommand" },
			{ 131, "LowLevelRequest" },
			{ 132, "SearchOtherHi" },
			{ 133, "FittingMode" },
			{ 135, "Beep" },
			{ 137, "ExtendedInfo" },
			{ 144, "CommandConfigurationGetInfo" },
			{ 146, "DiscoverStop" },
			{ 162, "GetBcInfo" },
			{ 192, "PicLoopback" },
			{ 193, "NrfLoopback" },
			{ 194, "NrfFlushUart" },
			{ 195, "NrfGetVersion" },
			{ 210, "Unconnected" },
			{ 211, "UnconnectedDone" },
			{ 212, "UnconnectedClear" },
			{ 220, "PicDiagnostics" },
			{ 221, "NrfDiagnostics" },
			{ 241, "JumpToFu" },
			{ 242, "CommandPicBootloader" },
			{ 243, "GetRssiInformation" },
			{ 244, "NrfForceBootloader" },
			{ 245, "NrfReboot" },
			{ 246, "CommandNrfBootloader" },
			{ 247, "RfuTests" },
			{ 248, "RadioRxCountTest" },
			{ 249, "TestMode" },
			{ 250, "NrfAdSet" },
			{ 251, "RadioRssiGet" },
			{ 252, "DbgWriteSpiCmd" },
			{ 254, "DbgReadSpiCmd" },
			{ 255, "GetFirmwareVersion" },
		};

		/// <summary>
		/// Names for the sub-opcode byte that follows opcode 130 in a sent buffer; only
		/// GetOpcodeTextSend uses this table.
		/// </summary>
		private static readonly IReadOnlyDictionary<byte, string> LowLevelCommandOpcodeTextMap = new Dictionary<byte, string>
		{
			{ 1, "ClearFifo" },
			{ 2, "SubPower" },
			{ 3, "BcAddress" },
			{ 4, "EnableBc" },
			{ 5, "HighPower" },
			{ 6, "FdAddress" },
			{ 7, "EnableFd" },
			{ 8, "DisableBoth" },
			{ 9, "ResponseGetInfo" },
			{ 10, "LockFrequency" },
			{ 11, "UnlockFrequency" },
			{ 12, "GetFrequency" },
			{ 13, "LeftAddress" },
			{ 14, "RightAddress" },
			{ 15, "FittingTiming" },
			{ 16, "UnconnectedTiming" },
			{ 17, "GetWirelessStatus" },
			{ 18, "UseFixedFreqNotAlSubed" },
			{ 19, "UseFixedFreqAlSubed" },
			{ 20, "MultiplyFactor" },
			{ 21, "TimeoutFactor" },
			{ 22, "TransmitOnlyOnce" },
			{ 23, "TransmitNormally" },
			{ 24, "TransmitManually" },
			{ 25, "TransmitClear" },
			{ 26, "TransmitDone" }
		};

		public static string GetOpcodeTextReceived(byte opcode)
		{
			if (!OpcodeTextMap.TryGetValue(opcode, out var opcodeText))
			{
				return null;
			}

			return opcodeText;
		}

		/// <summary>
		/// The send names for 254 and 255 differ from the table entries, so the same byte is
		/// labelled differently in each direction. Each guarded case needs enough bytes from index
		/// onward. When a guard fails, control falls to the next matching case or to the table
		/// lookup.
		/// </summary>
		public static string GetOpcodeTextSend(byte opcode, byte[] bufferAfterOpcode, int index)
		{
			switch (opcode)
			{
				case 195:
					return "NrfGetVersion";

				case 245:
					return "NrfReboot";

				case 144:
					return "CommandConfigurationGetInfo";

				case 112:
					return "SoftReset";

				case 254:
					return "GetHardwareVersion";

				case 255:
					return "GetPicFirmwareVersion";

				case 160 when bufferAfterOpcode.Length - index > 3:
					{
						// Reads the two bytes at index + 1 and index + 2 in machine byte order. On
						// little-endian hardware, bytes 0x00 and 0x10 followed by a length of 0x20
						// give "CommandFlashRead(0x1000, length: 32)".
						var address = BitConverter.ToUInt16(bufferAfterOpcode, index + 1);
						var length = bufferAfterOpcode[index + 3];
						return $"CommandFlashRead(0x{address:X}, length: {length})";
					}

				case 160:
					return $"CommandFlashRead [after opcode: {bufferAfterOpcode}]";

				// Sub-opcodes other than 1 and 3 break out and end up as "CommandAirLink2Specials"
				// from the table.
				case 20 when bufferAfterOpcode.Length - index > 1:
					{
						var subOpcode = bufferAfterOpcode[index];
						switch (subOpcode)
						{
							case 1:
								return "SetLedPattern(test)";

							case 3:
								return "SetLedPattern";
						}

						break;
					}

				// 237 has no table entry, so any other byte here ends as "Opcode: 0xED".
				case 237 when bufferAfterOpcode.Length - index > 1:
					{
						if (bufferAfterOpcode[index] == 3)
						{
							return "SetLed(test)";
						}

						break;
					}

				// With no byte after the opcode this case is skipped and the table gives plain
				// "LowLevelCommand". Sub-opcode 17, for example, yields "LowLevelCommand:
				// GetWirelessStatus".
				case 130 when bufferAfterOpcode.Length - index > 0:
					{
						var subOpcode = bufferAfterOpcode[index];
						if (LowLevelCommandOpcodeTextMap.TryGetValue(subOpcode, out var subOpcodeText))
						{
							return $"LowLevelCommand: {subOpcodeText}";
						}
						else
						{
							return $"LowLevelCommand: Sub-Opcode: {subOpcode}";
						}
					}
			}

			if (!OpcodeTextMap.TryGetValue(opcode, out var opcodeText))
			{
				// Unknown opcodes print as uppercase hex without padding; for example, 161 becomes
				// "Opcode: 0xA1".
				return $"Opcode: 0x{opcode:X}";
			}

			return opcodeText;
		}
	}
}
