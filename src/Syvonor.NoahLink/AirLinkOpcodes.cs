/*
 * Opcodes for AirLink commands, stored as byte so each value casts to a single command byte
 * without loss.
 */
namespace Syvonor.NoahLink
{
    internal enum AirLinkOpcodes : byte
    {
        SoftReset = 0x70,
        CommandConfigurationGetInfo = 0x90,
        CommandFlashRead = 0xa0,
        NrfGetVersion = 0xc3,
        NrfGetVersionAirLink1Part1 = 0x12,
        NrfGetVersionAirLink1Part2 = 0x07,
        NrfReboot = 0xf5,
        CommandPicBootloader = 0xf2,
        GetHardwareVersion = 0xFE,
        GetPicFirmwareVersion = 0xFF
    }
}
