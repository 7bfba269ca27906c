/*
 * Turns a channel bit map into a short text list of 1-based channel numbers, folding each run of
 * set bits into a range, for example "1,3-4".
 */
using System;
using System.Collections.Generic;

namespace Syvonor.Communication.Base
{
    public static class AfhFormattingTools
    {
        /// <summary>
        /// Bit i stands for channel i+1 and only the lowest channelCount bits are read. Trace for
        /// map 0b1101 with count 4: bit 0 opens a run, clear bit 1 closes it as "1", bits 2 and 3
        /// open a run that is still open after the loop. An empty map gives an empty string.
        /// </summary>
        public static String ChannelMapToString(int channelCount, ulong channelMap)
        {
            List<String> sb = new List<string>();
            int start = -1;
            ulong bitMask = ((ulong)1);
            for (int i = 0; i < channelCount; i++)
            {
                if ((channelMap & bitMask) == bitMask)
                {
                    if (start == -1)
                    {
                        start = i;
                    }
                }
                else
                {
                    if (start != -1)
                    {
                        sb.Add((start + 1)
                                + ((start == (i - 1)) ? "" : ("-" + i)));
                        start = -1;
                    }
                }
                bitMask <<= 1;
            }
            // Closes a run that reaches the last channel, so the trace above adds "3-4".
            if (start != -1)
            {
                sb.Add(
                        (start + 1)
                                + ((start == (channelCount - 1)) ? ""
                                : ("-" + channelCount)));
            }
            return String.Join(",", sb);
        }
    }
}
