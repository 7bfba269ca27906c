/*
 * None and Invalid share 0, which is also an unset field's value.
 */
namespace Syvonor.Communication.Base.SMP
{
    public enum PairingType
    {
        None,
        Legacy,
        SecureConnections,
        Invalid = None
    }
}
