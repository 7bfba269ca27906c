namespace Syvonor.CPD
{
    using Syvonor.CPD.Exceptions;
    using Syvonor.Logging;
    using System;

    /// <summary>
    /// Contains a set of methods to map exceptions thrown by Syvonor.* base libraries and
    /// transform them into warning, error, and appropriate exception throw behavior when passed
    /// arround the CPD logic layers.
    /// </summary>
    public static class ExceptionMapper
    {
        private static ILogger Logger => LogManager.GetLogger(typeof(ExceptionMapper));

        /// <summary>
        /// Only HCI disconnects are translated; any other exception returns normally, and the
        /// caller stays responsible for rethrowing it.
        /// </summary>
        public static void RemapNibelungExceptions(Exception ex)
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace(ex, @"RemapNibelungExceptions called with {0} - {1}", ex.Message, ex);
            
            switch (ex)
            {
                // Wrapping keeps the original as the inner exception, so the low-level cause
                // remains available.
                case Syvonor.HCI.Exceptions.HciDisconnectedException _:
                    throw new NotConnectedException("Not connected to device", ex);
            }
        }
    }
}
