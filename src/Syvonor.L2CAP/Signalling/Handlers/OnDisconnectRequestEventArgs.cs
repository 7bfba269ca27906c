/*
 * Immutable event arguments holding the source and destination channel IDs of a disconnection
 * request, set once in the constructor.
 */
using System;

namespace Syvonor.L2CAP.Signalling.Handlers
{
    public class OnDisconnectRequestEventArgs : EventArgs
    {
        #region Properties

        public ushort SourceCid { get; }
        public ushort DestinationCid { get; }

        #endregion

        #region Constructors and Destructors

        public OnDisconnectRequestEventArgs(ushort scid, ushort dcid)
        {
            this.SourceCid = scid;
            this.DestinationCid = dcid;
        }

        #endregion
    }
}
