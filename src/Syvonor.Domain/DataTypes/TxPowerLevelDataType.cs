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
			// The field must be exactly one byte, a signed power level in dBm.
			if (rawData.Length != 1)
				throw new DecodeDataTypeException("Incorrect size: {0}", rawData.Length);

			TxPowerLevel = (sbyte)rawData[0];
		}

		public int TxPowerLevel { get; }

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"{TxPowerLevel} dBm";
		}
	}
}
