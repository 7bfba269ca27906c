/*
 * Wraps an optional command response to expose its status byte and success flag, and treats a
 * missing response as success.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class BleStatusResponse
    {
        public CommandResponseBase HciCommandResponse { get; }
        /// <summary>
        /// With no wrapped response (parameterless constructor or a null argument), Status falls
        /// back to 0, so IsSuccess reports true.
        /// </summary>
        public byte Status => HciCommandResponse?.Status ?? 0;
        public bool IsSuccess => Status == 0;

        public BleStatusResponse()
        {
        }

        public BleStatusResponse(CommandResponseBase hciCommandResponse)
        {
            HciCommandResponse = hciCommandResponse;
        }

        public override string ToString()
        {
            if (IsSuccess)
            {
                return "BleStatusResponse: [IsSuccess]";
            }
            return $"BleStatusResponse: [Failure, Status: {Status}]";
        }
    }

}
