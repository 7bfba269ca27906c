/*
 * Transmit power levels stored as bytes holding the signed dBm value, e.g. 0xFE read as a signed
 * byte is -2. Default and Max are extra names beside the plain levels.
 */
#region

using System.ComponentModel;

#endregion

namespace Syvonor.Domain
{
	public enum TxPowerLeveldBm : byte
	{
		/// <summary>
		/// 0x7F is 127 as a signed byte, above every listed level.
		/// </summary>
		[Description("Default value")]
		Default = 0x7F,

		[Description("4 dBm")]
		Pos4 = 0x04,

		[Description("3 dBm")]
		Pos3 = 0x03,

		[Description("0 dBm")]
		Pos0 = 0x00,

		/// <summary>
		/// Negative levels are two's complement: 0x100 - 2 = 0xFE.
		/// </summary>
		[Description("-2 dBm")]
		Neg2 = 0xFE,

		[Description("-3 dBm")]
		Neg3 = 0xFD,

		[Description("-4 dBm")]
		Neg4 = 0xFC,

		[Description("-5 dBm")]
		Neg5 = 0xFB,

		[Description("-6 dBm")]
		Neg6 = 0xFA,

		[Description("-7 dBm")]
		Neg7 = 0xF9,

		[Description("-8 dBm")]
		Neg8 = 0xF8,

		[Description("-9 dBm")]
		Neg9 = 0xF7,

		[Description("-10 dBm")]
		Neg10 = 0xF6,

		[Description("-11 dBm")]
		Neg11 = 0xF5,

		[Description("-12 dBm")]
		Neg12 = 0xF4,

		[Description("-13 dBm")]
		Neg13 = 0xF3,

		[Description("-17 dBm")]
		Neg17 = 0xEF,

		[Description("-21 dBm")]
		Neg21 = 0xEB,

		[Description("-25 dBm")]
		Neg25 = 0xE7,

		[Description("-45 dBm")]
		Neg45 = 0xD3,

		/// <summary>
		/// These three levels follow -45 in the list although their values are higher, so
		/// declaration order is not level order.
		/// </summary>
		[Description("-16 dBm")]
		Neg16 = 0xF0,

		[Description("-20 dBm")]
		Neg20 = 0xEC,

		[Description("-30 dBm")]
		Neg30 = 0xE2,

		// The highest level, the same value as Pos4.
		[Description("4 dBm")]
		Max = Pos4
	}
}
