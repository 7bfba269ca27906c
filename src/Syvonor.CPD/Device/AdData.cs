/*
 * Wraps a DecodedDataTypes set behind IAdData; the parameterless constructor starts from an empty
 * dictionary and the other rejects null, so DataTypes is never null.
 */
using Syvonor.Domain;
using Syvonor.Domain.DataTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.CPD.Device
{
	public class AdData : IAdData
	{
		public DecodedDataTypes DataTypes { get; }

		public AdData()
		{
			DataTypes = new DecodedDataTypes(new Dictionary<string, BaseDataType[]>());
		}

		public AdData(DecodedDataTypes dataTypes)
		{
			DataTypes = dataTypes ?? throw new ArgumentNullException(nameof(dataTypes));
		}

		/// <summary>
		/// Hash code comes straight from DataTypes, so instances sharing one DataTypes object hash
		/// alike.
		/// </summary>
		public override int GetHashCode()
			=> DataTypes.GetHashCode();

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"DataTypes: {DataTypes}";
		}
	}
}
