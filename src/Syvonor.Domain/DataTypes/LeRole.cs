/*
 * One-byte LE role values; codes 0x00 to 0x03 are named, and 0x04 is Reserved.
 */
namespace Syvonor.Domain.DataTypes
{
	public enum LeRole : byte
	{
		OnlyPeripheralRoleSupported = 0x00,
		OnlyCentralRolesupported = 0x01,
		PeripheralAndCentralRoleSupportedPeripheralPrefered = 0x02,
		PeripheralAndCentralRoleSupportedCentralPrefered = 0x03,
		Reserved = 0x04
	}
}
