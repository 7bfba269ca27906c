using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.CPD.Exceptions;
using Syvonor.Logging;
using Syvonor.NoahLink;

namespace Syvonor.CPD
{
	/// <summary>
	/// Current Device Info for NoahLINK Wireless or NoahLINK Wireless 2
	/// </summary>
	public class DeviceInfo: IEquatable<IDeviceInfo>, IDeviceInfo
	{
		private static ILogger Logger => LogManager.GetLogger<DeviceInfo>();

		/// <summary>
		/// 0.0 stands for a missing NRF version and is the placeholder PIC version after a failed
		/// query.
		/// </summary>
		private static readonly Version Version00 = new Version(0,0);
		/// <summary>
		/// Lowest NRF version that QueryDeviceAsync accepts.
		/// </summary>
		private static readonly Version Version2_99 = new Version(2,99);

		private IFirmware _firmware;
		private ElectronicLabelCollection _electronicLabelCollection;
		private bool _disposed;

		private string _firmwareVersion;
		private Version _firmwareVersionNumber;
		private bool _isBle;
		private string _detailedVersion;
		private Version _nrfVersion;
		private PicInfo _picInfo;
		private string _serialNumber;
		private string _deviceTypeName;
		private bool _isInvalid;
		private Func<Task> _invalidateCallback;

		/// <summary>
		/// The firmware of the NoahLINK Wireless
		/// </summary>
		public IFirmware Firmware
		{
			get
			{
				NotDisposed();
				return _firmware;
			}
		}

		/// <summary>
		/// Return a more readable version string
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				NotDisposed();
				return _firmwareVersion;
			}
		}

		/// <summary>
		/// Return the combined firmware version number
		/// </summary>
		public Version FirmwareVersionNumber
		{
			get
			{
				NotDisposed();
				return _firmwareVersionNumber;
			}
		}

		/// <summary>
		/// return if airlink is a ble airlink
		/// </summary>
		public bool IsBle
		{
			get
			{
				NotDisposed();
				return _isBle;
			}
		}

		/// <summary>
		/// True when device is invalid and should not be used any more.
		/// </summary>
		public bool IsInvalid
		{
			get
			{
				NotDisposed();
				return _isInvalid;
			}
		}

		/// <summary>
		/// Return a detailed device version info
		/// </summary>
		public string DetailedVersion
		{
			get
			{
				NotDisposed();
				return _detailedVersion;
			}
		}

		/// <summary>
		/// return gets the NRF version of the airlink. Null if not available or the version is 0.0
		/// </summary>
		public Version NrfVersion
		{
			get
			{
				NotDisposed();
				// Both a 0.0 and a null version read as null.
				return !Version00.Equals(_nrfVersion) ? _nrfVersion : null;
			}
		}

		/// <summary>
		/// Pic Firmware information
		/// </summary>
		public IPicInfo PicInfo
		{
			get
			{
				NotDisposed();
				return _picInfo;
			}
		}

		/// <summary>
		/// Get serial number as string - null if not available or device is not ble.
		/// </summary>
		public string SerialNumber
		{
			get
			{
				NotDisposed();
				return _serialNumber;
			}
		}

		/// <summary>
		/// Get AirLink type name
		/// </summary>
		public string DeviceTypeName
		{
			get
			{
				NotDisposed();
				return _deviceTypeName;
			}
		}

		/// <summary>
		/// Defines whether the electronic label is available
		/// </summary>
		public bool IsElectronicLabelAvailable
		{
			get
			{
				NotDisposed();
				// Null after a failed or skipped label read, a failed query, or disposal.
				return _electronicLabelCollection != null;
			}
		}

		/// <summary>
		/// Get the electronic label if available. Otherwise a InvalidOperationException will be thrown
		/// </summary>
		public IElectronicLabelCollection ElectronicLabel
		{
			get
			{
				NotDisposed();
				if ( !IsElectronicLabelAvailable )
				{
					throw new InvalidOperationException("ElectronicLabel is not available");
				}
				return _electronicLabelCollection;
			}
		}

		/// <summary>
		/// Constructor taking the callback to call when the device becomes invalid
		/// </summary>
		private DeviceInfo(Func<Task> invalidateCallback)
		{
			Logger.Debug("Instantiating {0}()", GetType().Name);
			_invalidateCallback = invalidateCallback;
		}


		/// <summary>
		/// Async fabric method that creates an returns a new <see cref="DeviceInfo"/>, with
		/// all fields initialized.
		/// </summary>
		/// <param name="airLink">the low level airlink instance to communicate with</param>
		/// <param name="invalidateCallback">a function to call if this device becomes invalid</param>
		/// <param name="cancellationToken">the cancellation token</param>
		/// <returns></returns>
		public static async Task<IDeviceInfo> CreateAndQueryAsync(IAirLink airLink, Func<Task> invalidateCallback,
			CancellationToken cancellationToken)
		{
			if (airLink == null)
			{
				throw new ArgumentNullException(nameof(airLink));
			}

			Logger.Debug("DeviceInfo.CreateAndQuery()");
			// If the query throws, the half-built instance is disposed and the original exception
			// is rethrown with its stack trace kept. Since QueryDeviceAsync wraps every failure,
			// that exception is a FirmwareUpdateException.
			DeviceInfo newDevice = new DeviceInfo(invalidateCallback);
			try
			{
				await newDevice.QueryDeviceAsync(airLink, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				newDevice.Dispose();
				ExceptionDispatchInfo.Capture(e).Throw();
				throw; // Make the compiler happy  - will not run
			}

			return newDevice;
		}

		/// <summary>
		/// Call this function if a failure occurs to indicate that this device should no longer
		/// be used.
		/// </summary>
		public void Invalidate()
		{
			// Dispose clears the callback, so after disposal this does nothing.
			if (_invalidateCallback != null)
			{
				try
				{
					// The returned task is not awaited. Only exceptions thrown before its first
					// await are caught here, and completion is not waited for.
					_invalidateCallback();
				}
				catch (Exception e)
				{
					// A device that is already gone is expected here and is not logged.
					if (!(e is DeviceNotAvailableException))
					{
						Logger.Warn(e, "Invalidate-callback throw exception");
					}
				}
			}
		}

		/// <summary>
		/// Return true if an ecc tag may exist
		/// </summary>
		private bool CouldElectronicLabelBeAvailable
		{
			get
			{
				// No ECC on non-BLE devices
				if ( !IsBle ) return false;
				// No ECC before the needed PIC firmware version
				if (PicInfo.Version < CpdInternalConsts.FirmwareVersions.VersionNeededForEccInfo) return false;
				
				// Else we could get an ECC info from the device
				return true;
			}
		}

		/// <summary>
		/// Does device query for communication id if necessary
		/// </summary>
		private async Task QueryDeviceAsync(IAirLink airLink, CancellationToken cancellationToken)
		{
			// Always null on a fresh instance, so the query runs once, from CreateAndQueryAsync.
			if(FirmwareVersion == null)
			{
				try
				{
					// Any failure from here through the NRF check, cancellation included, ends in
					// the catch below.
					await airLink.SoftRebootAsync(cancellationToken).ConfigureAwait(false);

					PicVersionInfo picVersionInfo =
						await airLink.GetFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
					Version nrfVersion = await airLink.GetNrfVersionAsync(cancellationToken).ConfigureAwait(false);

					_nrfVersion = nrfVersion;
					_picInfo = new PicInfo(picVersionInfo.Version, picVersionInfo.FirmwareName);
					_isBle = airLink.IsCompatibleAirLink;
					// Reads IsBle, so _isBle must already be set.
					_serialNumber =	await SafeGetSerialNumberAsync(airLink, cancellationToken).ConfigureAwait(false);
					_deviceTypeName = picVersionInfo.AirLinkTypeName;

					// NrfVersion, IsBle and PicInfo read the fields assigned above, so these lines
					// must stay after them. A type name X with NRF 3.1 gives "X 3.1, BLE"; a
					// missing NRF version is left out, giving "X, BLE".
					string nrfStr = NrfVersion == null ? "" : " "+NrfVersion;
					_firmwareVersion = _deviceTypeName + nrfStr + ", " + (IsBle ? "BLE" : "Non-BLE");
					_firmwareVersionNumber = picVersionInfo.Version;
					_detailedVersion = $"{_deviceTypeName} PIC: {PicInfo}, NRF: {NrfVersion}, BLE: {IsBle}";

					// Only read the electronic label if the PIC version supports it
					if (CouldElectronicLabelBeAvailable)
					{
						// Needs _isBle and _picInfo set. A failed read is only logged and leaves
						// the label unavailable; it does not fail the query.
						await PopulateElectronicLabelAsync(airLink, cancellationToken).ConfigureAwait(false);
					}

					// NRF version must be at least 2.99
					if ( _nrfVersion >= Version2_99 )
					{
						_isInvalid = false;
						_firmware = new Noahlink2Firmware(PicInfo, this, airLink.Device) {AllowDowngrade = true};
					}
					else
					{
						// An NRF version of 2.98 or a null version lands here. The throw is caught
						// below, so callers see FirmwareUpdateException, and any label read above
						// is discarded.
						throw new FirmwareVersionException($"Unsupported firmware version: {_nrfVersion}");
					}
				}
				catch (Exception e)
				{
					Logger.Warn(e, "Error detecting NoahLINK Wireless {0}", e.Message);
					// Resets the queried fields to the unknown state so no partial result
					// survives. The original exception is only logged; callers always get
					// FirmwareUpdateException.
					_isBle = false;
					_nrfVersion = null;
					_serialNumber = null;
					_isInvalid = true;
					_picInfo = new PicInfo(Version00, "Unknown");
					_detailedVersion = _firmwareVersion =  "<Unknown>";
					_firmwareVersionNumber = null;
					_electronicLabelCollection = null;
					_firmware = null;
					throw new FirmwareUpdateException("Not a compatible NoahLINK Wireless 2");
				}
			}
		}

		/// <summary>
		/// Read Electronic Label Content (ECC) from NoahLINK WIreless 2.
		/// </summary>
		/// <param name="airLink">the airlink instance to read from</param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task PopulateElectronicLabelAsync(IAirLink airLink, CancellationToken cancellationToken)
		{
			(ElectronicLabelCollection collection, string error) =
				await EccHelpers.LoadAndParseEccAsync(airLink, cancellationToken).ConfigureAwait(false);

			// A null collection carries the reason in error; it is logged and the query goes on.
			_electronicLabelCollection = collection;
			if(_electronicLabelCollection == null)
			{
				Logger.Warn("Failed to read the electronic label from the device. Error: "+ error);
				_electronicLabelCollection = null;
			}
		}

		/// <summary>
		/// Returns null if command is not supported.
		/// </summary>
		/// <param name="airLink">the airlink instance to read from</param>
		/// <param name="cancellationToken"></param>
		private async Task<string> SafeGetSerialNumberAsync(IAirLink airLink, CancellationToken cancellationToken)
		{
			try
			{
				// Non-BLE devices get null without a device call. Any read error also yields null,
				// so the query never fails on the serial number.
				return IsBle ? await airLink.GetPicSerialNumberAsync(cancellationToken).ConfigureAwait(false) : null;
			}
			catch(Exception e)
			{
				Logger.Warn(e, "Error getting NoahLINK Wireless serial number");
				return null;
			}
		}

		private void NotDisposed()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException("DeviceInfo has been disposed");
			}
		}

		/// <summary>
		/// <see cref="Object.ToString()"/>
		/// </summary>
		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return FirmwareVersion;
		}

		/// <summary>
		/// Equatable interface support for type safety
		/// </summary>
		/// <param name="other">the other item to compare to</param>
		/// <returns></returns>
		public bool Equals(IDeviceInfo other)
		{
			// Only another DeviceInfo can be equal; other IDeviceInfo implementations compare
			// unequal.
			return Equals(other as DeviceInfo);
		}

		private bool Equals(DeviceInfo other)
		{
			if (other == null) return false;
			// Identity is serial number plus detailed version, so two devices with null serials
			// and the same version string compare equal. GetHashCode must use the same two fields.
			return string.Equals(_serialNumber, other._serialNumber, StringComparison.InvariantCulture) 
				&& string.Equals(_detailedVersion, other._detailedVersion, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// <see cref="Equals(object)"/>
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			return Equals(obj as DeviceInfo);
		}

		/// <summary>
		/// <see cref="object.Equals(object, object)"/>
		/// </summary>
		/// <returns>true if equal</returns>
		public static bool operator==(DeviceInfo left, DeviceInfo right)
		{
			// Resolves to object.Equals(object, object). Two nulls are equal and one null is not;
			// otherwise the override runs.
			return Equals(left, right);
		}
		
		/// <summary>
		/// <see cref="object.Equals(object, object)"/>
		/// </summary>
		public static bool operator!=(DeviceInfo left, DeviceInfo right)
		{
			return !Equals(left, right);
		}

		/// <summary>
		/// <see cref="Object.GetHashCode()"/>
		/// </summary>
		/// <returns>hash-code</returns>
		public override int GetHashCode()
		{
			unchecked
			{
				return ((_serialNumber != null ? _serialNumber.GetHashCode() : 0) * 397) ^ (_detailedVersion != null ? _detailedVersion.GetHashCode() : 0);
			}
		}


		public void Dispose()
		{
			if (!_disposed)
			{
				// Getters throw ObjectDisposedException from here on, and a second call does
				// nothing.
				_disposed = true;
				_firmware = null;
				_nrfVersion = null;
				_picInfo = null;
				_electronicLabelCollection = null;
				_invalidateCallback = null;
				_firmwareVersion = null;
			}
		}

	}
}
