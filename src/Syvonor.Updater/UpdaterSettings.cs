/*
 * Shared USB read and write pipe timeouts, two seconds each, used when the device is opened.
 */
using System;

namespace Syvonor.Updater
{
    public static class UpdaterSettings
    {
        public static readonly TimeSpan UsbReadPipeTimeout = TimeSpan.FromMilliseconds(2000);
        public static readonly TimeSpan UsbWritePipeTimeout = TimeSpan.FromMilliseconds(2000);
    }
}
