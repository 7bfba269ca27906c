using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.Domain.DataTypes
{
	/// <summary>
	/// A list of UUIDs of one size. The raw data is split into bitSize / 8 byte pieces, each read
	/// as Uuid.Create(byte[]) reads them (16-bit little-endian, 32- and 128-bit most significant
	/// byte first); RawUuids holds them in that order.
	/// </summary>
	public abstract class UuidListBaseType<T> : BaseDataType where T : Uuid
	{
		protected UuidListBaseType(DataFieldType dataFieldType, byte[] data, int bitSize)
			: base(dataFieldType, data)
		{
			var byteSize = ByteSize(bitSize);
			if (data.Length % byteSize != 0)
				throw new DecodeDataTypeException("Expected a multiple of {0} bytes for {1}-bit UUIDs (got {2})", byteSize, bitSize, data.Length);

			var uuids = new T[data.Length / byteSize];
			for (var i = 0; i < uuids.Length; i++)
			{
				uuids[i] = Uuid.Create(data.Skip(i * byteSize).Take(byteSize).ToArray()) as T;
			}

			Uuids = uuids;
			RawUuids = uuids;
		}

		protected UuidListBaseType(DataFieldType dataFieldType, int bitSize)
			: base(dataFieldType)
		{
			ByteSize(bitSize);
		}

		public IReadOnlyCollection<T> Uuids { get; protected set; }

		public IReadOnlyCollection<T> RawUuids { get; protected set; }

		private static int ByteSize(int bitSize)
		{
			switch (bitSize)
			{
				case 16:
				case 32:
				case 128:
					return bitSize / 8;
				default:
					throw new DecodeDataTypeException("Must be either 16, 32 or 128 bits");
			}
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"{Name}: {string.Join(", ", Uuids)}";
		}
	}
}
