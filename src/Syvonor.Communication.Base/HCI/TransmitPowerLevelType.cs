/*
 * Argument of ReadTransmitPowerLevelAsync choosing the current (0) or max (1) power level.
 */
namespace Syvonor.Communication.Base.HCI
{
    public enum TransmitPowerLevelType : byte
    {
        Current = 0x00,
        Max  = 0x01
    }
}
