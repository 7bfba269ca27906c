/*
 * Carries a notification payload as event data, rejecting a null array, and renders the payload
 * through the core debug formatter for logging.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;

namespace Syvonor.Communication.Base.GATT
{
    [ExcludeFromCodeCoverage]
    public class NotificationEventArgs : EventArgs
    {
        public byte[] Data { get; }

        public NotificationEventArgs(byte[] data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"Value: {Data.ToDebugHexString()}";
        }
    }
}
