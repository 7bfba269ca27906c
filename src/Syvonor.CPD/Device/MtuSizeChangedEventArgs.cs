/*
 * Reports an ATT MTU change with the new size, the old size and which side started it. The public
 * constructor takes these values directly; the internal one converts the communication layer's
 * event of the same name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.ATT;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public sealed class MtuSizeChangedEventArgs : EventArgs
    {
        public MtuSizeChangedEventArgs(int mtuSize, int oldMtuSize, MtuSizeChangeOrigin origin)
        {
            MtuSize    = mtuSize;
            OldMtuSize = oldMtuSize;
            Origin     = origin;
        }

        public int   MtuSize    { get; }
        public int   OldMtuSize { get; }

        public MtuSizeChangeOrigin Origin { get; }

        internal MtuSizeChangedEventArgs(Syvonor.Communication.Base.ATT.MtuSizeChangedEventArgs nibelungEventData)
        {
            if (nibelungEventData == null)
            {
                throw new ArgumentNullException(nameof(nibelungEventData));
            }

            MtuSize = nibelungEventData.MtuSize;
            OldMtuSize = nibelungEventData.OldMtuSize;

            // Only Slave maps to Slave; every other origin value becomes Master.
            switch (nibelungEventData.Origin)
            {
                case Communication.Base.ATT.MtuSizeChangeOrigin.Slave:
                    Origin = MtuSizeChangeOrigin.Slave;
                    break;
                
                default:
                    Origin = MtuSizeChangeOrigin.Master;
                    break;
            }
        }

        public override string ToString()
        {
            return $"MtuSize: {MtuSize} (was {OldMtuSize}), Origin: {Origin}";
        }
    }
}
