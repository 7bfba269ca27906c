/*
 * Event data for an ATT MTU change: the new size, the previous size and where the change came
 * from, all fixed when the object is created.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.ATT
{
    public class MtuSizeChangedEventArgs : EventArgs
    {
        public ushort MtuSize { get; }
        public ushort OldMtuSize { get; }
        public MtuSizeChangeOrigin Origin { get; }

        public MtuSizeChangedEventArgs(ushort mtuSize, ushort oldMtuSize, MtuSizeChangeOrigin origin)
        {
            MtuSize = mtuSize;
            OldMtuSize = oldMtuSize;
            Origin = origin;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString() => $"MtuSize: {MtuSize} (was {OldMtuSize}), Origin: {Origin}";
    }
}
