using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.CPD.Exceptions;

namespace Syvonor.CPD
{
	/// <summary>
	/// Provide a device enumerator going over device interfaces classes defined in <see cref="Syvonor.HCI.HciStrings"/>
	/// and returning the enumerated set of HIDs found.
	/// 
	/// For each device found (in the form of a <see cref="IEnumeratedDevice"/> instance) it will also
	/// attempt to device available data about the device and return result as a <see cref="IHID"/> instance.
	/// </summary>
	public abstract class DeviceEnumeratorBase: IDeviceEnumerator
	{
		/// <summary>
		/// List of all enumerated devices
		/// </summary>
		protected List<IEnumeratedDevice> Devices { get; set; }

		/// <summary>
		/// Default constructor
		/// </summary>
		protected DeviceEnumeratorBase()
		{
			Devices = new List<IEnumeratedDevice>();
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public virtual async Task<IEnumeratedDevice[]> EnumerateAllDevicesAsync(CancellationToken cancellationToken)
		{
			// Gather devices
			if (!Devices.Any())
			{
				// Runs only while the cache is empty, so devices attached later are not seen until
				// Clear is called.
				EnumerateDevicesWorker();
			}

			// Keyed by device, so a device listed twice in Devices makes Add throw.
			Dictionary<IEnumeratedDevice, int> filtered = new Dictionary<IEnumeratedDevice, int>();
			foreach (IEnumeratedDevice d in Devices)
			{
				if (await EnumerateFilterAsync(d, cancellationToken).ConfigureAwait(false))
				{
					int usefullness = await GetDeviceUsefullnessAsync(d, cancellationToken).ConfigureAwait(false);
					filtered.Add(d, usefullness);
				}
			}

			// A lower value puts newer PIC firmware first. OrderBy is stable, so devices of equal
			// rank keep their enumeration order.
			return filtered.Keys.OrderBy(d => filtered[d]).ToArray();
		}

		/// <summary>
		/// This function will determine how useful a device is for sorting purposes.
		/// </summary>
		/// <param name="device">the device</param>
		/// <param name="cancellationToken">cancel</param>
		/// <returns>Usefullness</returns>
		/// <exception cref="ArgumentNullException">device is null</exception>
		protected virtual async Task<int> GetDeviceUsefullnessAsync(IEnumeratedDevice device, 
			CancellationToken cancellationToken)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}

			IDeviceInfo info = await device.DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
			// HasDeviceInfo is tested before info is dereferenced; keep this order.
			if (  !device.HasDeviceInfo
			   || !info.IsBle )
			{
				// Undefined - to end of sort
				return int.MaxValue;
			}

			Version v = info.PicInfo.Version;
			// Higher versions give lower values. For example, PIC 4.0 gives 251*255+255 = 64260
			// and 3.5 gives 252*255+250 = 64510, so 4.0 sorts first.
			return ( 255 - v.Major ) * 255 + ( 255 - v.Minor );
		}


		/// <summary>
		/// This function will filter out devices added to fatal errors list.
		/// </summary>
		/// <param name="device">the device</param>
		/// <param name="cancellationToken">cancel</param>
		/// <returns>true if usable, false if not</returns>
		/// <exception cref="ArgumentNullException">device is null</exception>
		protected virtual async Task<bool> EnumerateFilterAsync(IEnumeratedDevice device,
			CancellationToken cancellationToken)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}

			// Devices already marked InvalidDevice are dropped without querying them again.
			if (device.AvailableReason != AvailableReason.InvalidDevice)
			{
				IDeviceInfo info = await device.DeviceInfoAsync(cancellationToken).ConfigureAwait(false);
				if (info == null)
				{
					// Device is already put in InvalidDevice state -> keep it for later queries
					return true;
				}

				// Devices whose query failed are dropped, and only BLE devices pass.
				if (info.IsInvalid)
				{
					return false;
				}

				if (info.IsBle)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Worker function to perform actual enumeration on
		///417_Dongles,Base_stations,Toothfairy,Virtual for example
		/// </summary>
		protected abstract void EnumerateDevicesWorker();


		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public virtual void Clear()
		{
			Devices.Clear();
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public virtual async Task<IEnumeratedDevice[]> EnumerateDevicesAsync(CancellationToken cancellationToken)
		{
			return await EnumerateAllDevicesAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// <see cref="IDeviceEnumerator"/>
		/// </summary>
		public virtual async Task<IEnumeratedDevice> GetExactlyOneNoahLinkWirelessAsync(CancellationToken cancellationToken)
		{
			// Uses the cached device list; call Clear first to pick up newly attached dongles.
			IEnumeratedDevice[] eligible = await EnumerateAllDevicesAsync(cancellationToken).ConfigureAwait(false);

			if (!eligible.Any())
			{
				throw new NoNoahLINKWirelessFoundException("Cannot find NoahLINK Wireless");
			}

			// Several compatible dongles are an error here; the best ranked one is not picked.
			if ( eligible.Length > 1 )
			{
				throw new MultipleNoahLINKWiressException("More than one NoahLINK Wireless found");
			}

			return eligible.First();
		}
		#region IDiposable Support
		/// <summary>
		/// Standard dispose pattern to support Garbage Collector
		/// </summary>
		/// <param name="disposing">true if call is from Dispose</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only drops the cached list; the devices themselves are not disposed here.
				Devices.Clear();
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
