/*
 * Internal extension of ICPDevice adding type lookup, mapping a Nibelung connection to its BLE
 * device, per-opcode HCI timeouts and a required firmware version check.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.CPD.Device;

#nullable enable

namespace Syvonor.CPD.Internal;

public interface ICPDeviceEx : ICPDevice
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    T GetByType<T>() where T : class;

    [EditorBrowsable(EditorBrowsableState.Never)]
    IBleDevice NibelungConnectionToBleDevice(IConnection connection);

    /// <summary>
    /// Both timeouts are nullable, so each can be set or left null on its own.
    /// </summary>
    void SetHciCommandTimeoutEx(CommandOpcode commandOpcode, TimeSpan? commandStatusTimeout, TimeSpan? commandCompletedTimeout);

    Task NeedFirmwareVersionAsync(Version neededVersion, string missingText, CancellationToken cancellationToken);
}
