/*
 * Internal extensions for enumerated devices and their PIC info, hidden from editor completion.
 * They add type lookup, enabling LEDs through either an HCI layer or a legacy device, setting
 * availability with an optional reason text, and access to the underlying device, which may be
 * null.
 */
using System;
using System.ComponentModel;
using Syvonor.Core.Device;
using Syvonor.Domain;
using Syvonor.HCI;

#nullable enable

namespace Syvonor.CPD.Internal
{
    /// <summary>
    /// Also requires equality against any IPicInfo.
    /// </summary>
    public interface IPicInfoEx : IPicInfo, IEquatable<IPicInfo>
    {
        bool IsAirlink1 { get; }

        bool IsAirlink2 { get; }
    }

    public interface IEnumeratedDeviceEx : IEnumeratedDevice
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        T GetByType<T>() where T : class;

        [EditorBrowsable(EditorBrowsableState.Never)]
        void EnableLedsBle(IHciLayer hciLayer);

        [EditorBrowsable(EditorBrowsableState.Never)]
        void EnableLedsLegacy(IDevice device);

        [EditorBrowsable(EditorBrowsableState.Never)]
        void SetIsAvailable(AvailableReason reason, string? reasonText = null);

        [EditorBrowsable(EditorBrowsableState.Never)]
        IDevice? GetUsbDevice();
    }
}
