using System;

namespace Syvonor.CPD
{
  public static class CpdInternalConsts
  {
    /// <summary>
    /// Mutable static field, so any caller can change it at run time; it is not a constant like the
    /// version thresholds.
    /// </summary>
    public static ushort RecognizedEccFormatVersion = 1;

    public static class FirmwareVersions
    {
      /// <summary>
      /// The SPI version that is used by this assembly
      /// </summary>
      public static readonly Version SupportedFirmwareVersion = new Version(2, 17);

      /// <summary>
      /// The version from which on the SPI contains support
      /// for automatical pausing the scan when a connection is requested.
      /// Before this version, the application had to pause the scan before
      /// </summary>
      public static readonly Version VersionNeededForAutoPauseScan = new System.Version(2, 9);

      /// <summary>
      /// The version from which on the SPI contains support for the scheduling rate (see <see cref="Syvonor.CPD.ICPDevice.SchedulingRate"/>).
      /// </summary>
      public static readonly Version VersionNeededForSchedulingRate = new Version(2, 11);

      /// <summary>
      /// The version from which on the SPI contains support for more than two connections.
      /// </summary>
      public static readonly Version VersionNeededForMoreThanTwoConnections = new Version(2, 13);

      /// <summary>
      /// The version from which on the SPI contains support for reporting the ECC info (see <see cref="Syvonor.CPD.ICPDevice.DeviceInfo"/>).
      /// </summary>
      public static readonly Version VersionNeededForEccInfo = new System.Version(2, 10);

      /// <summary>
      /// The version from which on the SPI contains support for setting the TX power level (see <see cref="Syvonor.CPD.Device.BleDevice.SetTxPower(Syvonor.Domain.TxPowerLevel)"/>, <see cref="Syvonor.CPD.Device.BleDevice.ConnectedDeviceTxPowerLevelInfo"/>).
      /// </summary>
      public static readonly Version VersionNeededToSetTxPowerLevel =new System.Version(2, 17);

      /// <summary>
      /// The version from which on the SPI contains support for setting the scan configuration (see <see cref="Syvonor.CPD.Device.DiscoveredBleDevice.SetScanConfiguration(Syvonor.Device.IScanConfigurationHandler)"/>).
      /// </summary>
      public static readonly Version VersionNeededToSetScanConfig = new Version(3, 19);

      /// <summary>
      /// Threshold for setting the local IRK; like the other versions here, firmware at or above it
      /// is expected to support the feature.
      /// </summary>
      public static readonly Version VersionNeededToSetLocalIRK = new Version(3, 22);
    }

    public static class Device
    {
      /// <summary>
      /// The timeout used when reading packets from the device
      /// </summary>
      public static readonly TimeSpan UsbReadPipeTimeout = TimeSpan.FromMilliseconds(0);

      /// <summary>
      /// The timeout when writing to the device
      /// </summary>
      public static readonly TimeSpan UsbWritePipeTimeout = TimeSpan.FromMilliseconds(2000);
    }

    public static class Connect
    {
      /// <summary>
      /// Minimum connection event length in units; one unit equals MinCeLengthMs, so 1 unit is
      /// 0.625 ms.
      /// </summary>
      public const ushort MinCeLength = 1;

      public const double MinCeLengthMs = 0.625;

      public const ushort LowPriorityMaxCeLength = 1;

      /// <summary>
      /// The connect defaults can be changed only from inside this assembly, but the new values
      /// then apply to all later connects in the process.
      /// </summary>
      public static ushort DefaultConnectScanInterval
      {
        get; internal set;
      } = 48;

      public static ushort DefaultConnectScanWindow
      {
        get; internal set;
      } = 48;

      public static ushort DefaultConnectIntervalMin
      {
        get; internal set;
      } = 48;

      public static ushort DefaultConnectIntervalMax
      {
        get; internal set;
      } = 96;

      public static ushort DefaultConnectSupervisionTimeout
      {
        get; internal set;
      } = 50;

      private const double DefaultCELengthMultiplier = 0.5;

      public static ushort DefaultMinCeLength { get; internal set; } = MinCeLength;
      public static ushort DefaultMaxCeLength { get; internal set; } = 20;

      public static ushort DefaultConnectLatency { get; internal set; } = 0;

      /// <summary>
      /// Returns a CE length in the same unit as connectionInterval. A multiplier of zero or less
      /// gives MinCeLengthMs, and a multiplier above 1 is capped at 1, so the result never exceeds
      /// the interval. Example: interval 60 with the default 0.5 gives 30; multiplier 2 gives 60.
      /// </summary>
      public static double GetDefaultCeLength(double connectionInterval, double multiplier = DefaultCELengthMultiplier)
      {
        if (multiplier <= 0)
        {
          return MinCeLengthMs;
        }

        if (multiplier > 1)
        {
          multiplier = 1;
        }

        var ceLengthMs = multiplier * connectionInterval;

        return ceLengthMs;
      }

      /// <summary>
      /// Mutable static fields with no bounds check here, so changing them affects every later
      /// connect.
      /// </summary>
      public static TimeSpan ConnectionTimeoutMin = TimeSpan.FromSeconds(1);

      public static TimeSpan ConnectionTimeoutMax = TimeSpan.FromSeconds(10);
    }

    public static class HciCommands
    {
      public static TimeSpan HciCommandTimeout = TimeSpan.FromSeconds(10);

      public static TimeSpan DefaultCreateConnectionCommandStatusTimeout = TimeSpan.FromSeconds(3);

      public static TimeSpan DefaultCreateConnectionCommandCompleteTimeout = TimeSpan.FromSeconds(3);

      public static TimeSpan DefaultReadRemoteVersionInfoCommandStatusTimeout = TimeSpan.FromSeconds(1);

      public static TimeSpan DefaultReadRemoteVersionInfoCommandCompleteTimeout = TimeSpan.FromSeconds(4);

      public static TimeSpan DefaultReadRSSICommandCompleteTimeout = TimeSpan.FromSeconds(4);

      /// <summary>
      /// The default timeout of the Command-Complete event of the Set-Data-Length command
      /// </summary>
      public static TimeSpan DefaultSetDataLengthCommandCompleteTimeout = TimeSpan.FromSeconds(4);

      /// <summary>
      /// The default timeout of the Command-Status event of HCI commands that are processed by the NL-W and not forwared to the radio
      /// </summary>
      public static TimeSpan DefaultCommandStatusTimeoutForNlwOnlyCommands = TimeSpan.FromSeconds(2);

      /// <summary>
      /// The default timeout of the Command-Completed event of HCI commands that are processed by the NL-W and not forwared to the radio
      /// </summary>
      public static TimeSpan DefaultCommandCompletedTimeoutForNlwOnlyCommands = TimeSpan.FromSeconds(2);

      /// <summary>
      /// An HCI command timeout must at least be 100ms
      /// </summary>
      public static TimeSpan MinHciTimeoutAllowed = TimeSpan.FromMilliseconds(100);

      /// <summary>
      /// An HCI command timeout can not be bigger than 10 seconds
      /// </summary>
      public static TimeSpan MaxHciTimeoutAllowed = TimeSpan.FromSeconds(10);
    }

    public static class CoCCommands
    {
      /// <summary>
      /// A CoC command timeout must at least be 100ms
      /// </summary>
      public static TimeSpan MinCoCTimeoutAllowed = TimeSpan.FromMilliseconds(100);

      /// <summary>
      /// A CoC command timeout can not be bigger than 10 seconds
      /// </summary>
      public static TimeSpan MaxCoCTimeoutAllowed = TimeSpan.FromSeconds(10);
    }
  }
}
