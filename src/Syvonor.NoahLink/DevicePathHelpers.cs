using System;
using System.Linq;

namespace Syvonor.NoahLink
{
    public static class DevicePathHelpers
    {
        /// <summary>
        /// Extracts the port information from a device ID.
        /// </summary>
        /// <param name="deviceId"></param>
        public static int GetPortFromDeviceId(string deviceId)
        {
            // Returns -1 when there is no '&'. Returns 0 when no digit follows the last '&'.
            if (deviceId == null) throw new ArgumentNullException("deviceId");

            // Fetch port (if present)
            int ampersandIndex = deviceId.LastIndexOf('&');
            if (ampersandIndex != -1)
            {
                // Only the digits right after the last '&' count, e.g. "X&12ab" gives 12.
                string port = new string(deviceId.Skip(ampersandIndex + 1).TakeWhile(char.IsDigit).ToArray());
                if (port.Length == 0)
                {
                    return 0;
                }
                // A digit run beyond int.MaxValue makes int.Parse throw OverflowException.
                return int.Parse(port);
            }
            return -1;
        }
    }
}
