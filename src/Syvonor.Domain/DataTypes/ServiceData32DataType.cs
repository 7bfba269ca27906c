/*
 * Service data field keyed by a 32-bit UUID and split by the base class.
 */
namespace Syvonor.Domain.DataTypes
{
	public class ServiceData32DataType : ServiceDataBaseDataType<Uuid32>
	{
		public ServiceData32DataType(byte[] data) : base(DataFieldType.ServiceDataUuid32, data, 32)
		{
		}
	}
}
