/*
 * Splits a service data field into a leading UUID and the payload bytes that follow it. The
 * untyped base lets callers hold any width. The generic class decodes raw bytes when given a bit
 * size, or leaves the UUID and payload for a subclass constructor to set. Any assignment to
 * ServiceData also refreshes the hex text that ToString uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.Domain.DataTypes
{
	public abstract class ServiceDataBaseDataType : BaseDataType
	{
		protected ServiceDataBaseDataType(DataFieldType dataFieldType, byte[] rawData)
			: base(dataFieldType, rawData)
		{
		}

		protected ServiceDataBaseDataType(DataFieldType dataFieldType)
			: base(dataFieldType)
		{
		}
	}

	public abstract class ServiceDataBaseDataType<T> : ServiceDataBaseDataType where T : Uuid
	{
		private IReadOnlyCollection<byte> _serviceData;

		protected ServiceDataBaseDataType(DataFieldType dataFieldType, byte[] rawData, int bitSize)
			: base(dataFieldType, rawData)
		{
			// This check runs only after the base constructor has already received rawData.
			if (rawData == null)
				throw new ArgumentNullException(nameof(rawData));

			switch (bitSize)
			{
				case 16:
				case 32:
				case 128:
					// For example, with bitSize 32 the first 4 bytes form the UUID, so 6 raw bytes
					// leave a 2-byte payload. Exactly 4 bytes give an empty payload.
					int byteSize = bitSize / 8;
					if (rawData.Length < byteSize)
						throw new DecodeDataTypeException("Expected at least {0} bytes for UUID (got {1})", byteSize, rawData.Length);

					Uuid = Syvonor.Domain.Uuid.Create(rawData, 0, bitSize) as T;
					var serviceData = rawData.Skip(byteSize).ToArray();
					ServiceData = serviceData;
					break;

				default:
					throw new DecodeDataTypeException("Must be either 16, 32 or 128 bits");
			}
		}

		/// <summary>
		/// Leaves Uuid and ServiceData unset; the subclass must assign both, as the 16-bit
		/// UUID-and-payload constructor does.
		/// </summary>
		protected ServiceDataBaseDataType(DataFieldType dataFieldType)
			: base(dataFieldType)
		{ }

		protected string ServiceDataAsString { get; private set; }

		public T Uuid { get; protected set; }

		public IReadOnlyCollection<byte> ServiceData {
			get => _serviceData;
			protected set {
				_serviceData = value;
				// The cached hex string is rebuilt on every assignment, so it always matches the
				// current payload.
				ServiceDataAsString = _serviceData.ToHexString();
			}
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"UUID: {Uuid}, Service Data: {ServiceDataAsString}";
		}
	}
}
