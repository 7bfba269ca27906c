/*
 * Exposes performance-counter category names and counter creation data by creating a short-lived
 * PerfCounterHelper for each call and disposing it before returning. Starting counters works only
 * when the device is the concrete CPDevice.
 */
using System.Diagnostics;
using Syvonor.Core;

namespace Syvonor.CPD
{
  public static class CPDPerformanceCounters
  {
    public static string GlobalCounterCategory
    {
      get
      {
        using (var helper = new PerfCounterHelper())
        {
          return helper.GlobalCounterCategory;
        }
      }
    }

    public static string InstanceCounterCategory
    {
      get
      {
        using (var helper = new PerfCounterHelper())
        {
          return helper.InstanceCounterCategory;
        }
      }
    }

    public static CounterCreationDataCollection GetCounterCreatationDataCollection(bool globalCounters)
    {
      using (var helper = new PerfCounterHelper())
      {
        return helper.GetCounterCreatationDataCollection(globalCounters);
      }
    }

    public static bool StartPerformanceCounters(ICPDevice cpd)
    {
      if (cpd == null)
      {
        throw new System.ArgumentNullException(nameof(cpd));
      }

      // Any other ICPDevice implementation is not a CPDevice and gets false instead of an
      // exception; only a null device throws.
      var internalObj = cpd as CPDevice;

      if (internalObj != null)
      {
        return internalObj.InternalStartPerformanceCounters();
      }

      return false;
    }
  }
}
