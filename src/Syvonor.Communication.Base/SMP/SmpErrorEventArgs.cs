/*
 * Event data reporting an SMP error on a connection, holding the connection handle and error code.
 * Both values are fixed by the constructor, and ToString prints them together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.SMP
{
    [ExcludeFromCodeCoverage]
    public class SmpErrorEventArgs : EventArgs
    {
        public SmpErrorCode ErrorCode { get; }

        public ConnectionHandle ConnectionHandle { get; }

        /// <summary>
        /// The handle comes first and the error second, which is the reverse of the order the
        /// properties are declared in.
        /// </summary>
        public SmpErrorEventArgs(ConnectionHandle handle, SmpErrorCode error)
        {
            ConnectionHandle = handle;
            ErrorCode        = error;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return string.Format("ConnectionHandle: {0} Error {1}", ConnectionHandle, ErrorCode);
        }
    }
}
