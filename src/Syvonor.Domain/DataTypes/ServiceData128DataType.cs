/*
 * Service data field keyed by a 128-bit UUID and split by the base class.
 */
namespace Syvonor.Domain.DataTypes
{
	public class ServiceData128DataType : ServiceDataBaseDataType<Uuid128>
	{
		public ServiceData128DataType(byte[] data)
			: base(DataFieldType.ServiceDataUuid128, data, 128)
		{
		}
	}
}
