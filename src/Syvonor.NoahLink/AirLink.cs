/*
 * Presents an IAirLinkProtocol as an IAirLink. The PIC firmware info, Nrf version, hardware
 * version and PIC serial number are each fetched from the protocol on first request, then served
 * from a private field until a caller passes forceReload. Reboot, command, read-buffer, flash and
 * LED calls go straight through to the protocol. The protocol given to the constructor is the only
 * collaborator, and the four cache fields are the only state that changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.CPD;
using Syvonor.Logging;

namespace Syvonor.NoahLink
{
	public class AirLink : IAirLink
	{
		public static readonly string AirLinkName = "NoahLINK Wireless";

		/// <summary>
		/// Never null after construction; Device and every operation forward to it.
		/// </summary>
		private readonly IAirLinkProtocol _airLinkProtocol;
		private Version _nrfVersion;
		private PicVersionInfo _picVersionInfo;
		/// <summary>
		/// Nullable so that "not loaded yet" is distinct from a real hardware version of 0.
		/// </summary>
		private int? _hardwareVersion;
		/// <summary>
		/// Holds the PIC serial number despite its name, and is assigned only by
		/// GetPicSerialNumberAsync.
		/// </summary>
		private string _picVersionNumber;

		private static ILogger Logger => LogManager.GetLogger<AirLink>();

		/// <summary>
		/// Constant true; no check against the device is made.
		/// </summary>
		public bool IsCompatibleAirLink => true;
		public IDevice Device => _airLinkProtocol.Device;

		public AirLink(IAirLinkProtocol airLinkProtocol)
		{
			if (airLinkProtocol == null)
			{
				throw new ArgumentNullException(nameof(airLinkProtocol));
			}

			_airLinkProtocol = airLinkProtocol;
		}

		/// <summary>
		/// A null result from the protocol is stored as null, so the next call queries again even
		/// without forceReload. No method here clears these caches, including the reboot methods,
		/// so pass forceReload: true to get fresh values after a reboot.
		/// </summary>
		public virtual async Task<PicVersionInfo> GetFirmwareVersionAsync(CancellationToken cancellationToken, bool forceReload = false)
		{
			var usingCachedValue = _picVersionInfo != null && !forceReload;
			ApiLoggingHelpers.LogApiCall(Logger, "GetFirmwareVersionAsync(forceReload: {0})  (using cached value: {1})", forceReload, usingCachedValue);

			if (!usingCachedValue)
			{
				_picVersionInfo = await _airLinkProtocol.GetPicFirmwareInfoAsync(cancellationToken).ConfigureAwait(false);
			}

			return _picVersionInfo;
		}

		public virtual async Task<Version> GetNrfVersionAsync(CancellationToken cancellationToken, bool forceReload = false)
		{
			var usingCachedValue = _nrfVersion != null && !forceReload;
			ApiLoggingHelpers.LogApiCall(Logger, "GetNrfVersionAsync(forceReload: {0})  (using cached value: {1})", forceReload, usingCachedValue);

			if (!usingCachedValue)
			{
				_nrfVersion = await _airLinkProtocol.GetNrfVersionAsync(cancellationToken).ConfigureAwait(false);
			}

			return _nrfVersion;
		}

		public virtual async Task<int> GetHardwareVersionAsync(CancellationToken cancellationToken, bool forceReload = false)
		{
			var usingCachedValue = _hardwareVersion.HasValue && !forceReload;
			ApiLoggingHelpers.LogApiCall(Logger, "GetHardwareVersion(forceReload: {0})  (using cached value: {1})", forceReload, usingCachedValue);

			if (!usingCachedValue)
			{
				_hardwareVersion = await _airLinkProtocol.GetHardwareVersionAsync(cancellationToken).ConfigureAwait(false);
			}

			return _hardwareVersion.Value;
		}

		public virtual async Task<string> GetPicSerialNumberAsync(CancellationToken cancellationToken, bool forceReload = false)
		{
			var usingCachedValue = _picVersionNumber != null && !forceReload;
			ApiLoggingHelpers.LogApiCall(Logger, "GetPicSerialNumber(forceReload: {0})  (using cached value: {1})", forceReload, usingCachedValue);

			// Same test as usingCachedValue, written out again; the two must stay in step so the
			// log line reports what actually happens.
			if (_picVersionNumber is null || forceReload)
			{
				_picVersionNumber = await _airLinkProtocol.GetPicSerialNumberAsync(cancellationToken).ConfigureAwait(false);
			}

			return _picVersionNumber;
		}

		public virtual async Task RebootAsync(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "Reboot()");
			// Passes withShortTimeout: true to the protocol; the wrapper adds only logging.
			await _airLinkProtocol.SafeRebootAsync(withShortTimeout: true, cancellationToken).ConfigureAwait(false);
		}

		public virtual async Task SoftRebootAsync(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "SoftReboot()");
			// Like RebootAsync, this asks the protocol for its short-timeout variant.
			await _airLinkProtocol.SafeSoftRebootAsync(withShortTimeout: true, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Null data is rejected here, before it reaches the protocol; an empty array is passed on.
		/// </summary>
		public virtual async Task SendAirLinkCommandAsync(CancellationToken cancellationToken, byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}

			await _airLinkProtocol.SendAirLinkCommandAsync(data, cancellationToken).ConfigureAwait(false);
		}

		public virtual byte[] AirLinkReadBuffer()
		{
			return _airLinkProtocol.AirLinkReadBuffer();
		}

		/// <summary>
		/// The method name and the protocol member differ in word order; this calls the protocol's
		/// flush variant, not AirLinkReadBuffer.
		/// </summary>
		public virtual byte[] AirLinkReadFlushBuffer()
		{
			return _airLinkProtocol.AirLinkFlushReadBuffer();
		}

		public async Task<byte[]> ReadFlashAsync(ushort address, int readLength, CancellationToken cancellationToken)
		{
			return await _airLinkProtocol.ReadFlashAsync(address, readLength, cancellationToken).ConfigureAwait(false);
		}

		public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
		{
			await _airLinkProtocol.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Internal path that calls the protocol's DirectRebootAsync, without the Safe wrapper or
		/// the short-timeout flag that RebootAsync uses.
		/// </summary>
		internal virtual async Task DirectReboot(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "DirectReboot()");
			await _airLinkProtocol.DirectRebootAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
