/*
 * Narrows the command status response to failures. Both constructors pass the opcode and status,
 * plus an optional connection handle, to the base, then throw ArgumentException if the status is
 * 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class CommandStatusErrorResponse : CommandStatusResponse
    {
        public CommandStatusErrorResponse(CommandOpcode command, byte status)
            : base(command, status)
        {
            // This class only represents failures, so status 0 is rejected. The check runs after
            // the base constructor.
            if (status == 0)
            {
                throw new ArgumentException("Status cannot be 'Success' (0)");
            }
        }

        /// <summary>
        /// Works like the two-argument form but also forwards the connection handle value to the
        /// base, and a status of 0 is still rejected.
        /// </summary>
        public CommandStatusErrorResponse(CommandOpcode command, byte status, int connectionHandleValue)
            : base(command, status, connectionHandleValue)
        {
            if (status == 0)
            {
                throw new ArgumentException("Status cannot be 'Success' (0)");
            }
        }
    }
}
