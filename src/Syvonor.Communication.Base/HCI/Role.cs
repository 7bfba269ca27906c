/*
 * Connection role byte; 0 is master, so the default is ConnectionMaster.
 */
namespace Syvonor.Communication.Base.HCI
{
    public enum Role : byte
    {
        ConnectionMaster = 0x0,
        ConnectionSlave = 0x1
    }
}
