/*
 * Contracts between a discovery extender and its host. The extender starts discovery from a
 * config, stops it to obtain a result, and is disposable. The host exposes its own address type,
 * hooks to run before and after a scan, and turns each extended advertising report into a
 * scanned-device update.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Core.Device;
using Syvonor.CPD.Device;
using Syvonor.CPD.Factory;
using Syvonor.GAP;

#nullable enable

namespace Syvonor.CPD.Internal
{
    public interface ICPDExtender : IDisposable
    {
        Task DiscoverAsync(DiscoverConfig discoverConfig, CancellationToken cancellationToken);

        Task<DiscoverResult> StopDiscoverAsync(CancellationToken cancellationToken);
    }

    public interface ICPDExenderHost
    {
        OwnAddressType OwnAddressType { get; }

        void EnsureInitialized();

        void BeforeScan();

        Task AfterScanAsync(bool scanStopFinal, CancellationToken cancellationToken);

        ScannedDeviceUpdateEventArgs AddUpdateBleDevice(LeExtendedAdvertisingReport report);
    }
}
