/*
 * Carries a hardware error report as event data by decoding the whole received byte array as UTF-8
 * text into Log.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class BleHardwareErrorEventArgs : EventArgs
    {
        public string Log { get; }

        public BleHardwareErrorEventArgs(byte[] data)
        {
            var msg = Encoding.UTF8.GetString(data, 0, data.Length);

            Log = msg;
        }
    }
}
