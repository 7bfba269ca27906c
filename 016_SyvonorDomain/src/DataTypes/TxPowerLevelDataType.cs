#region

using System.Diagnostics.CodeAnalysis;

#endregion

namespace Syvonor.Domain.DataTypes
{
	public class TxPowerLevelDataType : BaseDataType
	{
		public TxPowerLevelDataType(byte[] rawData)
			: base(DataFieldType.TxPowerLevel, rawData)
		{
			// The field must be exactly one byte, and that byte is stored as the power level.
			if (rawData.Length != 1)
				throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);

			TxPowerLevel = rawData[0];
		}

		public int TxPowerLevel { get; }

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"{TxPowerLevel} dBm";
		}
	}
}
