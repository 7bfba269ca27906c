/*
 * Wraps a response buffer as it is, without parsing it. Parse is the only way to create one
 * because the constructor is private, and Parse rejects a null buffer.
 */
using System;

namespace Syvonor.NoahLink
{
    public class NrfQueryResponse
    {
        public byte[] RawResponse { get; private set; }

        private NrfQueryResponse()
        {
        }

        public static NrfQueryResponse Parse(byte[] buffer)
        {
            if (buffer == null)
            {
                // No data received in time
                throw new ArgumentNullException("buffer");
            }

            var nrfQueryResponse = new NrfQueryResponse
                {
                    RawResponse = buffer,
                };

            return nrfQueryResponse;
        }
    }
}
