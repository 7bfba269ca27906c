/*
 * Turns an ATT error code and its request context into an exception object, which the caller then
 * throws; nothing here throws it. Each instance owns a table of factory delegates, filled from the
 * standard set when it is constructed. MapErrorCodeToException looks the code up and calls the
 * factory with the opcode, attribute handle and connection handle. It falls back to a plain
 * AttErrorResponseException when the code has no factory or the factory returns null.
 * AddAttErrorException changes only the table of the instance it is called on.
 */
using System.Runtime.CompilerServices;
using Syvonor.ATT.Exceptions.Response;
using Syvonor.Core.Domain;

namespace Syvonor.ATT
{
    public class AttErrorCodeToExceptionMapper
    {
        /// <summary>
        /// Per-instance map from error code to factory. GetStandardAttExceptionMappers returns a
        /// new dictionary on each call, so two mappers never share entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AttErrorCode, MapAndGetAttException> _attMapThrowAttExceptionMap;

        /// <summary>Initializes a new instance of the <see cref="AttErrorCodeToExceptionMapper"/> class.</summary>
        public AttErrorCodeToExceptionMapper()
        {
            _attMapThrowAttExceptionMap = GetStandardAttExceptionMappers();
        }

        /// <summary>Maps error codes to exceptions.</summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="requestOpcode">The attribute opcode.</param>
        /// <param name="attributeHandle">The attribute handle.</param>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <returns>The mapped exception or <see cref="AttErrorResponseException"/> if not known error code.</returns>
        public AttErrorResponseException MapErrorCodeToException(AttErrorCode errorCode, RequestCommandOpcode requestOpcode,
                                                                 AttributeHandle attributeHandle,
                                                                 ConnectionHandle connectionHandle)
        {
            // Despite its name, the helper only builds the exception and returns it, or returns
            // null when no factory applies.
            AttErrorResponseException exceptionToThrow = TryToMapAndThrowAttException(errorCode, requestOpcode,
                                                                                      attributeHandle, connectionHandle);
            
            // The fallback keeps the same opcode, handles and error code, so callers can still
            // read ErrorCode. For example, Success and CommandCanceled have no standard factory
            // and land here.
            return exceptionToThrow ??
                   new AttErrorResponseException(requestOpcode, attributeHandle, connectionHandle, errorCode);
        }

        /// <summary>Adds the error code and exception mapping.</summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="attException">The exception to map.</param>
        public void AddAttErrorException(AttErrorCode errorCode, MapAndGetAttException attException)
        {
            // Overwrites any existing factory for the code, including a standard one. For example,
            // replacing InvalidHandle changes what every later call on this instance returns for
            // that code.
            _attMapThrowAttExceptionMap[errorCode] = attException;
        }

        /// <summary>Try to find the mapping for the error code and create an exception</summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="attOpcode">The attribute opcode.</param>
        /// <param name="attributeHandle">The attribute handle.</param>
        /// <param name="connectionHandle">The connection handle.</param>
        /// <returns>The att exception or null if none is found.</returns>
        private AttErrorResponseException TryToMapAndThrowAttException(AttErrorCode errorCode, RequestCommandOpcode attOpcode,
                                                                       AttributeHandle attributeHandle, ConnectionHandle connectionHandle)
        {
            AttErrorResponseException exceptionToThrow = null;
            // A code missing from the table leaves exceptionToThrow null, which
            // MapErrorCodeToException then replaces with the base exception.
            if (_attMapThrowAttExceptionMap.TryGetValue(errorCode, out MapAndGetAttException exceptionToGet))
            {
                // The factory receives the three context values in this order. A factory that
                // returns null gets the same fallback as a missing entry.
                exceptionToThrow = exceptionToGet(attOpcode, attributeHandle, connectionHandle);
            }

            return exceptionToThrow;
        }

        /// <summary>
        /// Builds a fresh table holding 17 codes on every call. Success and CommandCanceled, both
        /// present in AttErrorCodeMapper, are left out.
        /// </summary>
        private static System.Collections.Generic.Dictionary<AttErrorCode, MapAndGetAttException> GetStandardAttExceptionMappers()
        {
            // Each lambda only forwards opcode, attribute handle and connection handle. The
            // exception classes' own constructors, such as AttAttributeNotFoundException's, fix
            // the matching error code, so the key and the code stored in the exception agree only
            // when each entry pairs with the right class.
            return new System.Collections.Generic.Dictionary<AttErrorCode, MapAndGetAttException>
                   {
                       [AttErrorCode.InvalidHandle] = (o, a, c) => new AttInvalidHandleException(o, a, c),
                       [AttErrorCode.ReadNotPermitted] = (o, a, c) => new AttReadNotPermittedException(o, a, c),
                       [AttErrorCode.WriteNotPermitted] = (o, a, c) => new AttWriteNotPermittedException(o, a, c),
                       [AttErrorCode.InvalidPdu] = (o, a, c) => new AttInvalidPduException(o, a, c),
                       [AttErrorCode.InsufficientAuthentication] = (o, a, c) =>
                                                                       new AttInsufficientAuthenticationException(o, a, c),
                       [AttErrorCode.RequestNotSupported] = (o, a, c) => new AttRequestNotSupportedException(o, a, c),
                       [AttErrorCode.InvalidOffset] = (o, a, c) => new AttInvalidOffsetException(o, a, c),
                       [AttErrorCode.InsufficientAuthorization] = (o, a, c) => new AttInsufficientAuthorzationException(o, a, c),
                       [AttErrorCode.PrepareQueueFull] = (o, a, c) => new AttPrepareQueueFullException(o, a, c),
                       [AttErrorCode.AttributeNotFound] = (o, a, c) => new AttAttributeNotFoundException(o, a, c),
                       [AttErrorCode.AttributeNotLong] = (o, a, c) => new AttAttributeTooLongException(o, a, c),
                       [AttErrorCode.InsufficientEncryptionKeySize] = (o, a, c) =>
                                                                          new AttInsufficientEncryptionKeySizeException(o, a, c),
                       [AttErrorCode.InvalidAttributeValueLength] = (o, a, c) =>
                                                                        new AttInvalidAttributeValueLengthException(o, a, c),
                       [AttErrorCode.UnlikelyError] = (o, a, c) => new AttUnlikelyErrorException(o, a, c),
                       [AttErrorCode.InsufficientEncryption] = (o, a, c) => new AttInsufficientEncryptionException(o, a, c),
                       [AttErrorCode.UnsupportedGroupType] = (o, a, c) => new AttUnsupportedGroupTypeException(o, a, c),
                       [AttErrorCode.InsufficientResources] = (o, a, c) => new AttInsufficientResourcesException(o, a, c)
                   };
        }
    }
}
