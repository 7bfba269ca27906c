/*
 * Reads a GATT uuid from a byte array at an offset and picks the 128-bit or the shorter form by
 * how many bytes remain after that offset.
 */
using System;
using System.Linq;
using Syvonor.Core;
using Syvonor.Domain;

namespace Syvonor.GATT
{
	public static class GattHelpers
	{
		public static Uuid ReadGattUuid(byte[] value, int index = 0)
		{
			if (value == null) throw new ArgumentNullException("value");
			// At least two bytes must remain from index onward; an empty or one-byte array rejects
			// every index.
			if (index < 0 || index > value.Length - 2) throw new ArgumentOutOfRangeException("index");

			// Sixteen or more remaining bytes select the 128-bit path, which lies outside the try
			// block. For example, 18 bytes at index 2 go here, but 16 bytes at index 1 do not.
			if (value.Length - index > 15)
			{
				// 128-bit
				var bytes = value.SubArray(index, 16);
				Array.Reverse(bytes);
				return Uuid.Create(bytes);
			}

			// Failures on the shorter path are rewrapped, and the cause is kept as the inner
			// exception.
			try
			{
				return Uuid.Create(value, index);
			}
			catch (Exception ex)
			{
				throw new InvalidGattDataException("Invalid GATT uuid", ex);
			}
		}
	}
}
