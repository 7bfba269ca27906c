/*
 * Service data field with a 16-bit UUID, built by splitting raw bytes or from a UUID and a
 * payload.
 */
using System;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.Domain.DataTypes
{
	public class ServiceData16DataType : ServiceDataBaseDataType<Uuid16>
	{
		public ServiceData16DataType(byte[] data) : base(DataFieldType.ServiceDataUuid16, data, 16)
		{
		}

		public ServiceData16DataType(Uuid16 uuid, byte[] data) : base(DataFieldType.ServiceDataUuid16)
		{
			Uuid = uuid ?? throw new ArgumentNullException(nameof(uuid));
			// Copying keeps later changes to the caller's array out of ServiceData; a null payload
			// throws here.
			ServiceData = data.ToArray();
			RawData = StructPack.Pack("Hb", uuid.Value, ServiceData);
		}

		public override string ToString()
		{
			// Prints the UUID in hex, e.g. 0x180F, followed by the payload's hex text.
			return string.Format("0x{0:X} - Service Data: {1}", Uuid.Value, ServiceDataAsString);
		}
	}
}
