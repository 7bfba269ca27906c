/*
 * Checks Bluetooth LE extended scan and connection parameters and throws
 * ArgumentOutOfRangeException or ArgumentException at the first rule that fails. The scan and
 * connection entry points both require a Phy1M configuration. Connection validation checks the
 * Phy1M scan timings first, then its connection timings, and checks Phy2M only when it is present.
 * The six-argument overload holds the connection rules in this order: interval order and range, CE
 * length order, the latency cap, the supervision timeout against latency, and finally the
 * supervision timeout range.
 */
using System;
using Syvonor.Communication.Base.HCI.LeScan;
using Syvonor.Communication.Base.HCI.LeConnect;

namespace Syvonor.HCI
{
   public static class HciParameterValidator
   {
      public static void ValidateExtendedScanPhyParameters(ushort leScanInterval, ushort leScanWindow)
      {
         // Both values are ushort, so the upper bound in the message is the type's maximum and
         // only the lower bound of 4 needs an explicit check.
         if (leScanInterval < 4)
            throw new ArgumentOutOfRangeException(nameof(leScanInterval), $"leScanInterval: Valid range is {4} - {65535}");

         if (leScanWindow < 4)
            throw new ArgumentOutOfRangeException(nameof(leScanWindow), $"leScanWindow: Valid range is {4} - {65535}");

         // The window must fit inside the interval, and equal values pass.
         if (leScanWindow > leScanInterval)
            throw new ArgumentOutOfRangeException(nameof(leScanWindow), "leScanWindow cannot be greater than leScanInterval");
      }

      /// <summary>
      /// Only Phy1M's scan interval and window are checked here.
      /// </summary>
      public static void ValidateExtendedScanParameters(LeExtendedScanParameters parms)
      {
         if (parms.Phy1M is null)
            throw new ArgumentException($"{nameof(parms.Phy1M)}: At configuration for Phy1M must be provided.", nameof(parms.Phy1M));

         ValidateExtendedScanPhyParameters(parms.Phy1M.ScanInterval, parms.Phy1M.ScanWindow);
      }

      /// <summary>
      /// Phy1M is checked as both scan and connection timings, and Phy2M is checked only for
      /// connection timings.
      /// </summary>
      public static void ValidateExtendedConnectionParameters(CreateConnectionParameters parms)
      {
         if (parms.Phy1M is null)
            throw new ArgumentException($"{nameof(parms.Phy1M)}: At configuration for Phy1M must be provided.", nameof(parms.Phy1M));

         ValidateExtendedScanPhyParameters(parms.Phy1M.ScanInterval, parms.Phy1M.ScanWindow);
         ValidateExtendedConnectionPhyParameters(parms.Phy1M);

         if(parms.Phy2M!=null)
            ValidateExtendedConnectionPhyParameters(parms.Phy2M);
      }

      public static void ValidateExtendedConnectionPhyParameters(LeExtendedConnectionPhyParameters parms)
      {
         ValidateExtendedConnectionPhyParameters(parms.ConnIntervalMin, parms.ConnIntervalMax, parms.ConnLatency, parms.SupervisionTimeout, parms.MinCeLength, parms.MaxCeLength);
      }

      public static void ValidateExtendedConnectionPhyParameters(ushort connIntervalMin, ushort connIntervalMax, ushort connLatency, ushort supervisionTimeout, ushort minCeLength, ushort maxCeLength)
      {
         if (connIntervalMin > connIntervalMax)
            throw new ArgumentOutOfRangeException(nameof(connIntervalMin), "connIntervalMin must be less or equal to connIntervalMax");

         if (connIntervalMin < 6 || connIntervalMin > 3200)
            throw new ArgumentOutOfRangeException(nameof(connIntervalMin), $"connIntervalMin: Valid range is {6} units - {3200} units");

         if (connIntervalMax < 6 || connIntervalMax > 3200)
            throw new ArgumentOutOfRangeException(nameof(connIntervalMax), $"connIntervalMax: Valid range is {6} units - {3200} units");

         if (minCeLength > maxCeLength)
            throw new ArgumentOutOfRangeException(nameof(minCeLength), "minCeLength cannot be greater than maxCeLength");

         // The top bit is masked off, so only the low 15 bits count as latency; for example,
         // 0x8005 is checked as 5.
         int latency = connLatency & 0x7FFF;
         if (latency > 499)
            throw new ArgumentOutOfRangeException(nameof(connLatency), $"connLatency: Maximum value is {499}");

         // A latency of 0 skips this rule and leaves only the fixed range check below.
         if (latency > 0)
         {
            // For latency 4 and connIntervalMax 40, the bound is (1 + 4) * 40 / 4.0 = 50, so
            // supervisionTimeout must be 51 or more. The int product peaks at 500 * 3200, which
            // fits easily.
            double minSupervisionTimeout = (1 + latency) * connIntervalMax / 4.0;
            if (supervisionTimeout <= minSupervisionTimeout)
               throw new ArgumentOutOfRangeException(nameof(supervisionTimeout), $"supervisionTimeout: Invalid value {supervisionTimeout} with latency {latency}. Minimum allowed is: {minSupervisionTimeout + 1} units");
         }

         // The range check runs after the latency rule, so a value that breaks both reports the
         // latency error.
         if (supervisionTimeout < 10 || supervisionTimeout > 3200)
            throw new ArgumentOutOfRangeException(nameof(supervisionTimeout), $"supervisionTimeout: Valid range is {10} units to {3200} units (value: {supervisionTimeout} units)");
      }
   }
}
