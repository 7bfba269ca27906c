using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Logging;

namespace Syvonor.CPD
{
	/// <summary>
	/// Provide a device enumerator going over device interfaces classes defined in <see cref="Syvonor.HCI.HciStrings"/>
	/// and returning the enumerated set of HIDs found.
	/// 
	/// For each device found (in the form of a <see cref="IEnumeratedDevice"/> instance) it will also
	/// attempt to device available data about the device and return result as a <see cref="IHID"/> instance.
	/// </summary>
	public class DeviceEnumerator: IDeviceEnumerator
	{
		private static ILogger Logger => LogManager.GetLogger<DeviceEnumerator>();
		/// <summary>
		/// Defaults to the USB enumerator. ChangeEnumerator replaces it, and this instance owns and
		/// disposes whichever one is current.
		/// </summary>
		private IDeviceEnumerator _enumerator;

		/// <summary>
		/// A single Airlink was found during enumeration
		/// </summary>
		public static IEnumeratedDevice SingleAirlinkFound;

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public DeviceEnumerator()
		{
			_enumerator = new DeviceEnumeratorUsb();
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public void Clear()
		{
			ApiLoggingHelpers.LogApiCall(Logger, "DeviceEnumerator.Clear()");
			_enumerator.Clear();
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public async Task<IEnumeratedDevice[]> EnumerateDevicesAsync(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "DeviceEnumerator.EnumerateDevices()");
			return await _enumerator.EnumerateDevicesAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public async Task<IEnumeratedDevice[]> EnumerateAllDevicesAsync(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "DeviceEnumerator.EnumerateAllDevices()");
			return await _enumerator.EnumerateAllDevicesAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public async Task<IEnumeratedDevice> GetExactlyOneNoahLinkWirelessAsync(CancellationToken cancellationToken)
		{
			ApiLoggingHelpers.LogApiCall(Logger, "DeviceEnumerator.GetExactlyOneNoahLinkWireless()");
			// Static, so it is shared by every instance. It is overwritten only when exactly one
			// device was found; if the call throws, the previous value stays.
			SingleAirlinkFound = await _enumerator.GetExactlyOneNoahLinkWirelessAsync(cancellationToken)
				.ConfigureAwait(false);
			return SingleAirlinkFound;
		}



		#region Enumeration change functions
		/// <summary>
		/// Change the enumeration mechanism to enumerate a non-standard set of devices like simulated devices.
		/// </summary>
		/// <param name="nonStandardEnumerator">If null revert to stanmard enumerator</param>
		internal void ChangeEnumerator(IDeviceEnumerator nonStandardEnumerator)
		{
			if (nonStandardEnumerator == null)
			{
				Logger.Info("=== Changing Enumerator to Standard USB Enumerator ===");
			}
			else
			{
				Logger.Info("=== Changing Enumerator to VIRTUAL:" + nonStandardEnumerator.GetType().Name+" ===");
			}

			// The replacement is built before the old enumerator is disposed, and devices cached
			// by the old one are dropped with it. Null brings back a fresh USB enumerator.
			IDeviceEnumerator enumerator = nonStandardEnumerator ?? new DeviceEnumeratorUsb();
			_enumerator?.Dispose();
			_enumerator = enumerator;
		}
		#endregion

		#region IDiposable Support
		/// <summary>
		/// Standard dispose pattern to support Garbage Collector
		/// </summary>
		/// <param name="disposing">true if call is from Dispose</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposes only the current enumerator; ChangeEnumerator disposed any earlier ones
				// when it replaced them.
				_enumerator.Dispose();
			}
		}

		/// <summary>
		/// <see cref="System.IDisposable"/>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
