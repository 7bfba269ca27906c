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
		RandomIdentityAddress = 3
	}
}
