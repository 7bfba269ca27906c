/*
 * Builds LED commands by mapping each LedPattern to a byte through PatternValueMap and packing it
 * with StructPack after three fixed header values, each field declared "B" in the format string.
 */
using System.Collections.Generic;
using Syvonor.Core;
using Syvonor.CPD;

namespace Syvonor.NoahLink
{
	public static class AirLinkLedHelpers
	{
		private static readonly Dictionary<LedPattern, byte> PatternValueMap = new Dictionary<LedPattern, byte>
		{
			{ LedPattern.None, 0x00 },
			{ LedPattern.PowerOff, 0x01 },
			{ LedPattern.NotLaunched, 0x02 },
			{ LedPattern.Launched, 0x03 },
			{ LedPattern.Connected, 0x04 },
			{ LedPattern.DataTransfer, 0x05 },
			{ LedPattern.LostConnection, 0x06 },
			{ LedPattern.FirmwareUpdate, 0x07 },
			{ LedPattern.TestRunning, 0x08 },
			{ LedPattern.NotConnected, 0x09 },
		};

		/// <summary>
		/// Left gives a side value of 2; Right and any other value give 0. Example: Connected on
		/// the left packs 20, 3, 3, 4, 2.
		/// </summary>
		public static byte[] EncodeLedCommand(LedPattern value, LedSide side)
		{
			var ledValue = MapLedPatternToValue(value);
			var sideValue = side == LedSide.Left ? 2 : 0;

			return StructPack.Pack("BBBBB", 
				20,
				3,
				3,
				ledValue,
				sideValue);
		}

		/// <summary>
		/// Sets both sides in one command; the third header value here is 1 instead of 3.
		/// </summary>
		public static byte[] EncodeLedCommand(LedPattern left, LedPattern right)
		{
			var leftValue = MapLedPatternToValue(left);
			var rightValue = MapLedPatternToValue(right);

			return StructPack.Pack("BBBBB",
				20,
				3,
				1,
				leftValue,
				rightValue);
		}

		private static byte MapLedPatternToValue(LedPattern ledPattern)
		{
			// Patterns missing from the map encode as 0, the same as None.
			if (!PatternValueMap.TryGetValue(ledPattern, out var value))
			{
				return 0;
			}

			return value;
		}

		public enum LedSide
		{
			Left,
			Right,
		}
	}
}
