/*
 * Service solicitation list of 16-bit UUIDs, read by the UUID list base.
 */
namespace Syvonor.Domain.DataTypes
{
	public class ServiceSolicitation16DataType : UuidListBaseType<Uuid16>
	{
		public ServiceSolicitation16DataType(byte[] data)	: base(DataFieldType.ServiceSolicitationUuid16, data, 16)
		{
		}
	}
}
