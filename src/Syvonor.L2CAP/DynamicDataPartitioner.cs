/*
 * Turns one outgoing SDU into the packets for an LE credit-based channel. The data gets a two-byte
 * length prefix, low byte first, and the result is cut into PDU-sized slices, one send credit
 * each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.L2CAP.Signalling;

namespace Syvonor.L2CAP
{
    public class DynamicDataPartitioner : IDynamicDataPartitioner
    {
        private readonly ushort _sduSize;
        private readonly ushort _pduSize;

        /// <summary>
        /// The same empty list is returned for every empty input, so callers send no packets and
        /// spend no credits.
        /// </summary>
        private readonly IList<byte[]> EmptyPartitionList;

        public DynamicDataPartitioner(ushort sduSize, ushort pduSize)
        {
            if (sduSize < 23)
            {
                throw new ArgumentOutOfRangeException(nameof(sduSize), $"Max SDU size must be at least {23} bytes");
            }

            if (pduSize < 23)
            {
                throw new ArgumentOutOfRangeException(nameof(pduSize), $"PDU size must be at least {23} bytes");
            }

            EmptyPartitionList = new List<byte[]>();
            _sduSize = sduSize;
            _pduSize = pduSize;
        }

        /// <summary>
        /// Example: 100 bytes with a PDU size of 23 become 102 bytes with header 0x64 0x00. These
        /// are sliced at offsets 0, 23, 46, 69 and 92, giving five packets. Data longer than the
        /// SDU size throws.
        /// </summary>
        public IList<byte[]> PartitionDataToSend(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (data.Length > _sduSize)
            {
                throw new LeCreditBasedConnectionDataSizeException();
            }

            if (data.Length == 0)
            {
                return EmptyPartitionList;
            }

            // Add 2-byte length at start of buffer
            var totalLength = (ushort)data.Length;
            var allDataToSend = new byte[2 + data.Length];
            allDataToSend[0] = (byte)(totalLength & 0xff);
            allDataToSend[1] = (byte)(totalLength >> 8);

            Buffer.BlockCopy(data,
                             0,
                             allDataToSend,
                             2,
                             data.Length);

            // The capacity is only a starting size: 102 / 23 gives 4, and the list grows for the
            // fifth slice.
            var list = new List<byte[]>(allDataToSend.Length / _pduSize);

            for (var i = 0; i < allDataToSend.Length; i += _pduSize)
            {
                list.Add(allDataToSend.SubArray(i, _pduSize));
            }

            return list;
        }
    }
}
