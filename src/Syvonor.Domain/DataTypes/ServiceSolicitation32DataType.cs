/*
 * Service solicitation list of 32-bit UUIDs, read by the UUID list base.
 */
namespace Syvonor.Domain.DataTypes
{
	public class ServiceSolicitation32DataType : UuidListBaseType<Uuid32>
	{
		public ServiceSolicitation32DataType(byte[] data)	: base(DataFieldType.ServiceSolicitationUuid32, data, 32)
		{
		}
	}
}
