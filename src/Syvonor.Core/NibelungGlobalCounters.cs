/*
 * Holds process-wide static tallies: three named CreateCloseCounter instances and two plain int
 * counts. Clear resets all five. ToString joins their text, one entry per line.
 */
namespace Syvonor.Core
{
    using System.Diagnostics.CodeAnalysis;
    using System.Text;

    public static class NibelungGlobalCounters
    {
        public static CreateCloseCounter Factory { get; } = new CreateCloseCounter("Factory");
        public static CreateCloseCounter Controller { get; } = new CreateCloseCounter("Controller");
        public static CreateCloseCounter LowLevelDevice { get; } = new CreateCloseCounter("LowLevelDevice");
        public static int DeviceInitialize { get; set; }
        public static int ConnectAndInitialize { get; set; }

        public static void Clear()
        {
            Factory.Clear();
            Controller.Clear();
            LowLevelDevice.Clear();
            DeviceInitialize = 0;
            ConnectAndInitialize = 0;
        }

        [ExcludeFromCodeCoverage]
        public static new string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine(Factory.ToString());
            result.AppendLine(Controller.ToString());
            result.AppendLine(LowLevelDevice.ToString());
            // The int counts are written with AppendFormat plus a separate AppendLine, so the last
            // entry ends without a newline.
            result.AppendFormat("DeviceInitialize: {0}", DeviceInitialize);
            result.AppendLine();
            result.AppendFormat("ConnectAndInitialize: {0}", ConnectAndInitialize);
            return result.ToString();
        }
    }
}
