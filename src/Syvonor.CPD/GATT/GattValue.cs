/*
 * Immutable byte payload, indexable by position and shown as hex.
 */
using Syvonor.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syvonor.CPD.GATT
{
	public class GattValue
	{
		public IReadOnlyCollection<byte> Data { get; }

		public GattValue(IEnumerable<byte> data)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}

			// Copying to an array keeps later changes to the source sequence out of this value.
			Data = data.ToArray();
		}

		/// <summary>
		/// An index outside 0..Count-1 throws.
		/// </summary>
		public byte this[int index] =>
			Data.ElementAt(index);

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return Data.ToHexString(false);
		}
	}
}
