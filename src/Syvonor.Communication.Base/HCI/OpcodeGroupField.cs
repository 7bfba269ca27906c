/*
 * Opcode group values for HCI commands, with the last three names aliasing earlier members.
 */
namespace Syvonor.Communication.Base.HCI
{
    // Section: 7 HCI COMMANDS AND EVENTS
    public enum OpcodeGroupField : byte
    {
        None = 0x00,
        LinkControl = 0x01,
        LinkPolicy = 0x02,
        HCIControlAndBaseband = 0x03,
        InfoParameters = 0x04,
        StatusParameters = 0x05,
        TestCommands = 0x06,
        LeController = 0x08,
        VendorSpecific = 0x3f,
        Proprietary = 0xfc,
        ProprietaryPic = 0xfd,
        ProprietaryNrf = 0xfe,
        /// <summary>
        /// Aliases share values with earlier members, so Enum.ToString may return either name for
        /// the same value.
        /// </summary>
        ControllerAndBaseBand = HCIControlAndBaseband,
        InformationParameters = InfoParameters,
        GoodRelationsNetworking = Proprietary
    }

}
