namespace Syvonor.Domain
{
	/// <summary>
	/// Each value fits in one byte, using 0 to 3 as listed.
	/// </summary>
	public enum AddressType : byte
	{
		PublicDeviceAddress = 0,
		RandomDeviceAddress = 1,
		PublicIdentityAddress = 2,
		RandomIdentityAddress = 3,

		// Other names callers use for the same values. Static marks a random address the host
		// made itself (static, resolvable or non-resolvable), which goes over the air as a random
		// device address.
		Public = PublicDeviceAddress,
		Random = RandomDeviceAddress,
		RandomDevice = RandomDeviceAddress,
		Static = RandomDeviceAddress,
		PublicIdentity = PublicIdentityAddress,
		RandomIdentity = RandomIdentityAddress
	}
}
