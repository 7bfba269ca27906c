using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.ATT;

namespace Syvonor.Communication.Base.ATT.Response
{
    /// <summary>
    /// Response carrying a failure in place of decoded data, with the error code kept alongside the
    /// exception. Attribute Not Found is how a server ends every discovery, so it is reported as
    /// no more data instead of an error.
    /// </summary>
    public class AttResponseError : AttResponseBase, IResponseWithException
    {
        public Exception Exception { get; }
        public bool NoMoreData => ErrorCode == AttErrorCode.AttributeNotFound;
        public AttErrorCode ErrorCode { get; }

        public AttResponseError(Exception exceptionThrown, AttErrorCode errorCode)
        {
            Exception = exceptionThrown;
            ErrorCode = errorCode;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"ATT Error Code: {ErrorCode} (NoMoreData: {NoMoreData}), Exception: {Exception}";
        }
    }
}
