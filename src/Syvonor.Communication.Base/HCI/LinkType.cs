/*
 * Two link kinds, 0 and 1, named for buffer overflows; the default is SynchronousBufferOverflow.
 */
namespace Syvonor.Communication.Base.HCI
{
    public enum LinkType
    {
        SynchronousBufferOverflow = 0x00,
        ACLBufferOverflow = 0x01,
    }
}
