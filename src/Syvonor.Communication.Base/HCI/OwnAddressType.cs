/*
 * Own address types 0 to 3; Random and the last member alias RandomDeviceAddress and
 * ResolvablePrivateAddressOrRandom.
 */
namespace Syvonor.Communication.Base.HCI
{
    public enum OwnAddressType : byte
    {
        PublicDeviceAddress = 0x00,
        RandomDeviceAddress = 0x01,
        ResolvablePrivateAddressOrPublic = 0x02,
        ResolvablePrivateAddressOrRandom = 0x03,
        Random = RandomDeviceAddress,
        CurrentIrkResolvablePrivateAddressOrRandomAddress = ResolvablePrivateAddressOrRandom
    }
}
