#region Using directives

using System.Linq;
using Syvonor.CPD.Exceptions;
using Syvonor.Device;
using Syvonor.Logging;

#endregion Using directives

namespace Syvonor.CPD
{
  internal class DeviceEnumeratorUsb : DeviceEnumeratorBase
  {
    #region Private Members

    /// <summary>
    /// Returns the shared logger instance
    /// </summary>
    private static ILogger Logger => LogManager.GetLogger<DeviceEnumeratorUsb>();

    #endregion Private Members

    #region Constructor

    public DeviceEnumeratorUsb()
    {
      Logger.Debug("Instantiating {0}()", GetType().Name);
    }

    #endregion Constructor

    #region Overwritten Protected Member

    protected override void EnumerateDevicesWorker()
    {
      try
      {
        // Captured by the lazy Select below, so indexes are given out only as the query runs,
        // once, when ToList runs.
        var index = 0;

        // "Enumeration" consists of two parts:
        // 1.) Gather the device paths by our own (Read: ignore the caching mechanisms the OS has)
        // 2.) Put this information into our EnumeratedDevices-Enumerator
        //     In this part we try to hold the "enumeration object" with all its information as long as possible

        // Read: While there might be changes to the enumeration object it is still the same physical device
        //       that Windows assigned to it. This means nothing has changed between the enumerations and we do not
        //       invalidate our enumeration object

        var factory = new UsbDeviceFactory();

        // Now find any devices attached to this host that we can talk to.
        var detector = new UsbBusDeviceDetectHelper();

        // Paths are compared exactly and culture-invariantly, so a path that differs only in case
        // counts as a new device.
        var foundDevices = detector.FindDevicePaths(false);

        // Build new object
        var newDevices = foundDevices.Where(p =>
                                            Devices.Any(d =>
                                                        d.Win32DevicePath.Equals(
                                                                                 p,
                                                                                 System.StringComparison.InvariantCulture)) ==
                                            false).
                                      Select(devicePath => new EnumeratedDevice(factory, devicePath, index++, true));

        // Build existing object
        var existingDevices = Devices.Where(d =>
                                            foundDevices.Any(p =>
                                                             d.Win32DevicePath.Equals(
                                                                                      p,
                                                                                      System.StringComparison.
                                                                                             InvariantCulture)));

        // Combine and store (so we can return IntEnumerator whenever a call to GetEnumerator is made)
        Devices = newDevices.Union(existingDevices).ToList();
      }
      catch (DidNotFindNoNoahLINKWirelessException ex)
      {
        throw new NoNoahLINKWirelessFoundException(ex.Message, ex);
      }
      catch (MoreThanOneNoahLINKWirelessException ex)
      {
        throw new MultipleNoahLINKWiressException(ex.Message, ex);
      }
      catch (NoahLinkDetectionException ex)
      {
        throw new Exceptions.NoahLINKWirelessException(ex.Message, ex);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        Logger.Debug("Disposing {0}()", GetType().Name);
      }

      base.Dispose(disposing);
    }

    #endregion Overwritten Protected Member
  }
}
