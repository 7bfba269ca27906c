/*
 * Numbers the four LE address types from 0 to 3.
 */
namespace Syvonor.CPD.Device
{
    public enum BleAddressType
    {
        PublicDeviceAddress = 0,
        RandomDeviceAddress = 1,
        PublicIdentityAddress = 2,
        RandomIdentityAddress = 3,
    }
}
