using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base.SMP;

namespace Syvonor.Communication.Base.HCI.Response
{
    /// <summary>
    /// Outcome of LE Start Encryption and the event that ended the wait for it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class StartEncryptionResult
    {
        public EncryptionStatus EncryptionStatus { get; }

        /// <summary>
        /// What ended the wait: the command itself, an event, a disconnect or the time-out.
        /// </summary>
        public LeStartEncryptionStatusCode StatusCode { get; }

        public byte HciStatusCode { get; }

        public StartEncryptionResult(EncryptionStatus encryptionStatus, LeStartEncryptionStatusCode statusCode, byte hciStatusCode)
        {
            EncryptionStatus = encryptionStatus;
            StatusCode = statusCode;
            HciStatusCode = hciStatusCode;
        }

        /// <summary>
        /// Encryption is on and the controller reported no error.
        /// </summary>
        public bool IsSuccess => HciStatusCode == 0 && EncryptionStatus == EncryptionStatus.Success;

        public string HciStatusMessage => string.Format("{0} (0x{1:X})", HciErrorCodeMapper.MapErrorCodeToString(HciStatusCode), HciStatusCode);

        public string StatusMessage => $"{StatusCode}, {EncryptionStatus}, {HciStatusMessage}";

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"StartEncryptionResult: [IsSuccess: {IsSuccess}, {StatusMessage}]";
        }
    }
}
