/*
 * Holds the CPD's USB descriptor, USB version and descriptor strings, which only this assembly can
 * set and callers can only read.
 */
using Syvonor.Device;

namespace Syvonor.CPD
{
  /// <summary>
  /// Information about the CPD
  /// </summary>
  public class CPDeviceInfo
  {
    #region Public Member

    public NativeMethods.USB_DEVICE_DESCRIPTOR DeviceDescriptor
    {
      get; internal set;
    }

    public System.Version UsbVersion
    {
      get; internal set;
    }

    public string Manufacturer
    {
      get; internal set;
    }

    public string Product
    {
      get; internal set;
    }

    public string SerialNumber
    {
      get; internal set;
    }

    #endregion Public Member
  }
}
