/*
 * Service solicitation list of 128-bit UUIDs, read by the UUID list base.
 */
namespace Syvonor.Domain.DataTypes
{
	public class ServiceSolicitation128DataType : UuidListBaseType<Uuid128>
	{
		public ServiceSolicitation128DataType(byte[] data)	: base(DataFieldType.ServiceSolicitationUuid128, data, 128)
		{
		}
	}
}
