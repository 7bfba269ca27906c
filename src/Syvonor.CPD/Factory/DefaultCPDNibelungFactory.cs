/*
 * Checks an enumerated device before CPD starts and builds the factories it uses.
 * ValidateEnumeratedDeviceAsync fetches the device info asynchronously and applies firmware checks
 * only to BLE devices. GetNibelungFactory builds the abstract factory for a device, and
 * CreateExtender wraps that factory and a host in a CPDStandardExtender. All members are virtual
 * so subclasses can replace any step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.CPD.Internal;
using Syvonor.Logging;

namespace Syvonor.CPD.Factory
{
	public class DefaultCPDNibelungFactory : ICPDNibelungFactory
	{
		static ILogger Logger => LogManager.GetLogger<DefaultCPDNibelungFactory>();

		public virtual async Task<ValidateDeviceResult> ValidateEnumeratedDeviceAsync(IEnumeratedDevice enumeratedDevice, CancellationToken cancellationToken)
		{
			if (enumeratedDevice == null)
			{
				throw new ArgumentNullException(nameof(enumeratedDevice));
			}

			IDeviceInfo deviceInfo = await enumeratedDevice.DeviceInfoAsync(
				cancellationToken).ConfigureAwait(false);

			// Null device info or a non-BLE device skips the firmware checks and counts as valid.
			if (deviceInfo != null && deviceInfo.IsBle)
			{
				// Mismatch is tested first, so a device whose firmware is both mismatched and old
				// reports FirmwareMismatch.
				if (deviceInfo.PicInfo.Version != deviceInfo.NrfVersion)
				{
					Logger.Warn("ValidateEnumeratedDevice: Firmware mismatch. PIC Firmware: {0}, NRF Firmware: {1}", deviceInfo.PicInfo.Version, deviceInfo.NrfVersion);
					return ValidateDeviceResult.FirmwareMismatch;
				}

				// Versions are compared with <, so a version equal to SupportedFirmwareVersion
				// passes.
				if (deviceInfo.PicInfo.Version < CpdInternalConsts.FirmwareVersions.SupportedFirmwareVersion)
				{
					Logger.Warn("NoahLINK Wireless Firmware version {0} or higher needed to start CPD (is version {1})", CpdInternalConsts.FirmwareVersions.SupportedFirmwareVersion, deviceInfo.PicInfo.Version);

					return ValidateDeviceResult.FirmwareTooOld;
				}
			}

			return ValidateDeviceResult.IsValid;
		}

		public virtual INibelungAbstractFactory GetNibelungFactory(Syvonor.Core.Device.IDevice device, NibelungOptions options)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}

			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}

			return NibelungAbstractFactory.Create(device, false, options);
		}

		public virtual ICPDExtender CreateExtender(INibelungAbstractFactory factory, ICPDExenderHost host)
			=> new CPDStandardExtender(factory, host);

		public DefaultCPDNibelungFactory()
		{
		}
	}
}
