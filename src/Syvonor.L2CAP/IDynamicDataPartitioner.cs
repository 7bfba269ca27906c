/*
 * Splits one outgoing byte buffer into a list of buffers to send.
 */
using System.Collections.Generic;

namespace Syvonor.L2CAP
{
    public interface IDynamicDataPartitioner
    {
          IList<byte[]> PartitionDataToSend(byte[] data);
    }
}
