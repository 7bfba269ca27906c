/*
 * Event data for a credit grant on a dynamic channel. It carries the source CID, the credit count
 * before the grant, the credits added and the resulting total, all fixed by the constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.L2CAP
{
    public class DynamicChannelAdditionalCreditsEventArgs : EventArgs
    {
        public ushort SourceCid { get; }

        public ushort PreviousAvailable { get; }

        public ushort AdditionalCredits { get; }

        public ushort CreditsAvailable { get; }

        public DynamicChannelAdditionalCreditsEventArgs(ushort sourceCid, ushort previousAvailable, ushort additionalCredits, ushort creditsAvailable)
        {
            SourceCid          = sourceCid;
            PreviousAvailable  = previousAvailable;
            AdditionalCredits  = additionalCredits;
            CreditsAvailable   = creditsAvailable;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Only the CID and the resulting total are printed. The previous and additional counts
            // are left out.
            return $"SourceCid: {SourceCid}, Credits Available: {CreditsAvailable}";
        }
    }
}
