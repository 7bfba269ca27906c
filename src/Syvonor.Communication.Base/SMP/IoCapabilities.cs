/*
 * SMP input/output capabilities from 0 to 4; KeyboardDisplay is 0b100, which is 4.
 */
namespace Syvonor.Communication.Base.SMP
{
    public enum IoCapabilities : byte
    {
        DisplayOnly = 0b00,
        DisplayYesNo = 0b01,
        KeyboardOnly = 0b10,
        NoInputNoOutput = 0b11,
        KeyboardDisplay = 0b100
    }
}
