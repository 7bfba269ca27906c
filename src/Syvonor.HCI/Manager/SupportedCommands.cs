/*
 * Turns a controller's 40-byte supported-commands bitmap into a set of known command opcodes and
 * answers whether a given opcode may be sent. The constructor picks the map, with all bits set
 * when none is given, and InitializOpcodeMap tests one bit for each listed opcode into a HashSet.
 * IsCommandSupported consults that set after letting three opcode high-byte values through without
 * a lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	public class SupportedCommands : ISupportedCommands
	{
		/// <summary>
		/// This is the minimum map length accepted and the size of the all-ones map used when none
		/// is supplied.
		/// </summary>
		private static readonly byte NumberOfOctets = 40;

		private readonly HashSet<CommandOpcode> _supportedCommands;

		private static ILogger Logger => LogManager.GetLogger<SupportedCommands>();

		public SupportedCommands(byte[] supportedCommandsMap)
		{
			byte[] commandsMap;

			if (supportedCommandsMap == null)
			{
				// A null map sets every bit, so every opcode listed in InitializOpcodeMap counts
				// as supported.
				commandsMap = Enumerable.Repeat<byte>(0xFF, NumberOfOctets).ToArray();
				Logger.Info("Supported Commands : ALL");
			}
			else
			{
				// Shorter maps throw; longer ones are accepted, and bytes past index 39 are never
				// read.
				if (supportedCommandsMap.Length < NumberOfOctets)
					throw new ArgumentException(string.Format("Expected {0} byte array", NumberOfOctets), nameof(supportedCommandsMap));

				commandsMap = supportedCommandsMap;

				if (Logger.IsInfoEnabled)
					Logger.Info("Supported Commands :\n{0}", supportedCommandsMap.ToHexString());
			}

			// The set is built once here, and nothing else adds to it afterward.
			_supportedCommands = InitializOpcodeMap(commandsMap);
			
			if (Logger.IsInfoEnabled)
				Logger.Info(this);
		}

		/// <summary>
		/// Check if specific command opcode is supported by the connected dongle
		/// </summary>
		/// <param name="opcode"></param>
		/// <returns>True is supported, otherwise false</returns>
		public bool IsCommandSupported(CommandOpcode opcode)
		{
			if (opcode == null)
				throw new ArgumentNullException(nameof(opcode));

			// The high byte of the opcode value picks the group checked here; for example, 0xFC01
			// >> 8 = 0xFC returns true without a set lookup.
			byte commandGroup = (byte)(opcode.Value >> 8);

			switch (commandGroup)
			{
				case 0xFC:
				case 0xFD:
				case 0xFE:
					return true;
			}

			// An opcode not added by InitializOpcodeMap is reported unsupported even if some bit
			// for it is set in the map.
			return _supportedCommands.Contains(opcode);
		}

		private static HashSet<CommandOpcode> InitializOpcodeMap(byte[] supportedCommandsMap)
		{
			HashSet<CommandOpcode> set = new HashSet<CommandOpcode>();

			// Adds the opcode when bit bitIndex (0 is the least significant) of byte byteIndex is
			// 1; for example, a byte 5 of 0xC0 has bits 6 and 7 set, which adds SetEventMask and
			// Reset.
			void checkSet(CommandOpcode opcode, int byteIndex, int bitIndex)
			{
				if (((supportedCommandsMap[byteIndex] >> bitIndex) & 1) == 1)
					set.Add(opcode);
			}

			// These two are added whatever the map contains.
			set.Add(CommandOpcode.NOP);
			set.Add(CommandOpcode.ReadLocalSupportedCommands);

			checkSet(CommandOpcode.Disconnect, 0, 5);
			checkSet(CommandOpcode.ReadRemoteVersionInfo, 2, 7);
			checkSet(CommandOpcode.SetEventMask, 5, 6);
			checkSet(CommandOpcode.Reset, 5, 7);
			checkSet(CommandOpcode.ReadTransmitPowerLevel, 10, 2);
			checkSet(CommandOpcode.ReadLocalVersionInfo, 14, 3);
			checkSet(CommandOpcode.ReadLocalSupportedFeatures, 14, 5);
			checkSet(CommandOpcode.ReadBufferSize, 14, 7);
			checkSet(CommandOpcode.ReadBluetoothControllerAddress, 15, 1);
			checkSet(CommandOpcode.ReadRSSI, 15, 5);

			checkSet(CommandOpcode.LeSetEventMask, 25, 0);
			checkSet(CommandOpcode.LeReadBufferSize, 25, 1);
			checkSet(CommandOpcode.LeReadLocalSupportedFeatures, 25, 2);
			checkSet(CommandOpcode.LeSetRandomAddress, 25, 4);
			checkSet(CommandOpcode.LeCreateConnectionCancel, 26, 5);
			checkSet(CommandOpcode.LeReadWhiteListSize, 26, 6);
			checkSet(CommandOpcode.LeClearWhiteList, 26, 7);
			checkSet(CommandOpcode.LeAddDeviceToWhiteList, 27, 0);
			checkSet(CommandOpcode.LeRemoveDeviceFromWhiteList, 27, 1);
			checkSet(CommandOpcode.LeConnectionUpdate, 27, 2);
			checkSet(CommandOpcode.LeSetHostChannelClassification, 27, 3);
			checkSet(CommandOpcode.LeReadChannelMap, 27, 4);
			checkSet(CommandOpcode.LeReadRemoteUsedFeatures, 27, 5);
			checkSet(CommandOpcode.LeStartEncryption, 28, 0);
			checkSet(CommandOpcode.LeReadSupportedStates, 28, 3);
			checkSet(CommandOpcode.LeReceiverTest, 28, 4);
			checkSet(CommandOpcode.LeTransmitterTest, 28, 5);
			checkSet(CommandOpcode.LeRemoteConnectionParamtereRequestReply, 33, 4);
			checkSet(CommandOpcode.LeRemoteConnectionParamtereRequestNegativeReply, 33, 5);
			checkSet(CommandOpcode.LeSetDataLength, 33, 6);
			checkSet(CommandOpcode.LeReadDefaultDataLength, 33, 7);
			checkSet(CommandOpcode.LeWriteDefaultDataLength, 34, 0);
			checkSet(CommandOpcode.LeAddDeviceToResolvingList, 34, 3);
			checkSet(CommandOpcode.LeRemoveDeviceFromResolvingList, 34, 4);
			checkSet(CommandOpcode.LeClearResolvingList, 34, 5);
			checkSet(CommandOpcode.LeReadResolvingListSize, 34, 6);
			checkSet(CommandOpcode.LeReadPeerResolvableAddress, 34, 7);
			checkSet(CommandOpcode.LeReadLocalResolvableAddress, 35, 0);
			checkSet(CommandOpcode.LeSetAddressResolutionEnable, 35, 1);
			checkSet(CommandOpcode.LeReadPhy, 35, 4);
			checkSet(CommandOpcode.LeSetDefaultPhy, 35, 5);
			checkSet(CommandOpcode.LeSetPhy, 35, 6);
			checkSet(CommandOpcode.LeSetExtendedScanParameters, 37, 5);
			checkSet(CommandOpcode.LeSetExtendedScanEnable, 37, 6);
			checkSet(CommandOpcode.LeExtendedCreateConnection, 37, 7);
			checkSet(CommandOpcode.LeSetPrivacyMode, 39, 2);

			return set;
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			// Lists each opcode in the set, formatted with the invariant culture, one per line.
			string hexValues = string.Join(",\r\n  ", _supportedCommands.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			return $"Supported Commands Map:\r\n  {hexValues}";
		}
	}
}
