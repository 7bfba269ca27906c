/*
 * Carries a failed SMP exchange as a response object, pairing the exception raised with an SMP
 * error code. This lets error results travel through the same SmpResponseBase channel as real
 * responses.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.SMP;

namespace Syvonor.SMP.Domain
{
    public class SmpResponseError : SmpResponseBase, IResponseWithException
    {
        public Exception Exception { get; }
        /// <summary>
        /// This property is fixed at false for every error instance.
        /// </summary>
        public bool NoMoreData => false;
        public SmpErrorCode ErrorCode { get; }

        public SmpResponseError(Exception exceptionThrown, SmpErrorCode errorCode)
        {
            Exception = exceptionThrown;
            ErrorCode = errorCode;
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"SMP Error Code: {ErrorCode} (NoMoreData: {NoMoreData}), Exception: {Exception}";
        }
    }
}
