using System;
using System.Runtime.Serialization;
using Syvonor.Core;

namespace Syvonor.Updater
{
    /// <summary>
    /// Thrown when a firmware update step fails or the device answers it wrongly.
    /// </summary>
    [Serializable]
    public class UpdaterException : Exception
    {
        public UpdaterException(string message) : base(message) { }

        public UpdaterException(string message, Exception inner) : base(message, inner) { }

        public UpdaterException(string format, params object[] args) : base(ExceptionHelpers.SafeStringFormat(format, args)) { }

        protected UpdaterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
