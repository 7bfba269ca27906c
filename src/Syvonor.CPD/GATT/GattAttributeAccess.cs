using Syvonor.ATT;
using Syvonor.Communication.Base.GATT.Server;
using Syvonor.Core.Domain;
using Syvonor.CPD.Device;
using Syvonor.GATT.Domain;
using Syvonor.GATT.Server;
using Syvonor.Logging;
using System.Collections.Generic;
using System.Linq;

namespace Syvonor.CPD.GATT
{
	/// <summary>
	/// Provides access to the attribute database on a per-connection basis.
	///
	/// These APIs are available once a connection has been made and used to access GATT attributes
	/// and related data of the connected devices.
	/// </summary>
	public class GattAttributeAccess : IAttributeAccess
	{
		private readonly IGattServer _gattServer;
		private readonly IDeviceAccess _deviceAccess;
		private readonly CccdDb _cccdDb;

		private static ILogger Logger => LogManager.GetLogger<GattAttributeAccess>();

		public GattAttributeAccess(IGattServer gattServer, IDeviceAccess deviceAccess)
		{
			_deviceAccess = deviceAccess;
			_gattServer = gattServer;

			_cccdDb = new CccdDb();
		}

		/// <summary>
		/// Throws InvalidOperationException when no connected device has this handle; every method
		/// that calls this assumes the connection is still registered.
		/// </summary>
		private IBleDevice FindDevice(ConnectionHandle handle)
		{
			return _deviceAccess
				.GetConnectedDevices()
				.Where(d => d.ConnectionHandle == handle)
				.First();
		}

		#region IAttributeAccess Members

		public virtual AttErrorCode ReadCharacteristic(
			ConnectionHandle connHandle,
			ICharacteristic characteristic,
			out byte[] value)
		{
			value = characteristic.GetValue();
			return AttErrorCode.Success;
		}

		public virtual AttErrorCode ReadDescriptor(
			ConnectionHandle connHandle,
			IDescriptor descriptor, out byte[] value)
		{
			value = descriptor.GetValue();
			return AttErrorCode.Success;
		}

		public virtual void IndicationConfirmed(ConnectionHandle connectionHandle)
		{
			Logger.Info("Indication confirmed from Connection Handle {0}", connectionHandle);
		}

		public virtual void NotificationSent(ConnectionHandle connectionHandle)
		{
			Logger.Info("Notification has been sent from Connection Handle {0}", connectionHandle);
		}

		public virtual AttErrorCode WriteCharacteristic(ConnectionHandle connHandle, ICharacteristic characteristic, byte[] value, bool prepareWrite)
		{
			// The queued part of a prepared write is accepted without being stored; only the final
			// write changes the value.
			if (prepareWrite)
				return AttErrorCode.Success;

			// The value is stored before subscribers are told, so a notification or indication
			// carries the new value.
			characteristic.SetValue(value);

			// Every subscriber to this characteristic is told, including the connection that wrote
			// it.
			foreach (KeyValuePair<ConnectionHandle, SubscribeOptions> sub in _cccdDb.GetCharacteristicSubscriptions(characteristic))
			{
				ConnectionHandle connectionHandle = sub.Key;
				SubscribeOptions opt = sub.Value;

				// A subscription that outlives its connection is skipped so the remaining
				// subscribers are still notified.
				var device = _deviceAccess.GetConnectedDevices().FirstOrDefault(d => d.ConnectionHandle == connectionHandle);
				if (device == null)
					continue;

				if (opt == SubscribeOptions.Notify)
				{
					_gattServer.SendNotification(device.ConnectionHandle, characteristic, NotificationSent);
				}
				else if (opt == SubscribeOptions.Indicate)
				{
					_gattServer.SendIndication(device.ConnectionHandle, characteristic, IndicationConfirmed);
				}
			}

			return AttErrorCode.Success;
		}

		public virtual AttErrorCode WriteDescriptor(ConnectionHandle connHandle, IDescriptor descriptor, byte[] value, bool prepareWrite)
		{
			if (prepareWrite)
				return AttErrorCode.Success;

			descriptor.SetValue(value);
			return AttErrorCode.Success;
		}

		public virtual AttErrorCode Subscribe(ConnectionHandle connHandle, ICharacteristic characteristic, SubscribeOptions opt)
		{
			// Stores the subscription by connection and characteristic; writes later send
			// notifications or indications from this record.
			_cccdDb.Subscribe(connHandle, characteristic, opt);
			return AttErrorCode.Success;
		}

		/// <summary>
		/// Reads the client supported features characteristic value.
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="opt">Supported features</param>
		public virtual void ReadClientSupportedFeatures(ConnectionHandle connHandle, out ClientSupportedFeaturesOptions opt)
		{
			var device = FindDevice(connHandle);
			opt = device.SecurityManager.ClientSupportedFeatures;
		}

		/// <summary>
		/// Writes the client supported features.
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="opt">Support feature flags</param>
		public virtual void WriteClientSupportedFeatures(ConnectionHandle connHandle, ClientSupportedFeaturesOptions opt)
		{
			var device = FindDevice(connHandle);
			device.SecurityManager.ClientSupportedFeatures = opt;
		}

		public virtual void ServiceChangedIndicationConfirmed(ConnectionHandle connectionHandle)
		{
			var device = FindDevice(connectionHandle);
			// A confirmed Service Changed indication marks the client as aware again, so
			// ServiceChanged will not send it another.
			device.ClientChangeAware = ClientChangeAwareOptions.Aware;
		}

		public virtual void ServiceChanged(ICharacteristic serviceChangedCharacteristic)
		{
			// Only devices that enabled Service Changed indications and are still marked Changed
			// get an indication; the others are skipped.
			foreach (IBleDevice device in _deviceAccess.GetConnectedDevices().Where(d => d.SecurityManager.ServiceChangedSubscription))
			{
				if (device.ClientChangeAware == ClientChangeAwareOptions.Unaware)
				{
					_gattServer.SendIndication(device.ConnectionHandle, serviceChangedCharacteristic, ServiceChangedIndicationConfirmed);
				}
			}
		}

		/// <summary>
		/// Reads the service changed subscription
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="enable">Access flag</param>
		public virtual void ReadServiceChangedSubscription(ConnectionHandle connHandle, out bool enable)
		{
			var device = FindDevice(connHandle);
			enable = device.SecurityManager.ServiceChangedSubscription;
		}

		/// <summary>
		/// Subscribe/Unsubscribes to Service changed indications.
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="enable">Access flag</param>
		public virtual void WriteServiceChangedSubscription(ConnectionHandle connHandle, bool enable)
		{
			var device = FindDevice(connHandle);
			device.SecurityManager.ServiceChangedSubscription = enable;
		}

		/// <summary>
		/// Reads the Service Changed awareness.
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="opt">Service changed awareness flag</param>
		public virtual void ReadClientChangeAware(ConnectionHandle connHandle, out ClientChangeAwareOptions opt)
		{
			var device = FindDevice(connHandle);
			opt = device.ClientChangeAware;
		}

		/// <summary>
		/// Writes the Service Changed awareness.
		/// </summary>
		/// <param name="connHandle">Connection handle</param>
		/// <param name="opt">Service changed awareness</param>
		public virtual void WriteClientChangeAware(ConnectionHandle connHandle, ClientChangeAwareOptions opt)
		{
			var device = FindDevice(connHandle);
			device.ClientChangeAware = opt;
		}

		public virtual void ReadDatabaseHash(ConnectionHandle connHandle, out DatabaseHash hash)
		{
			var device = FindDevice(connHandle);
			hash = device.SecurityManager.DatabaseHash;
		}

		public virtual void WriteDatabaseHash(ConnectionHandle connHandle, DatabaseHash hash)
		{
			var device = FindDevice(connHandle);
			device.SecurityManager.DatabaseHash = hash;
		}

		/// <summary>
		/// The hash argument is not used; any hash change marks every connected device as Changed
		/// until it confirms the next Service Changed indication.
		/// </summary>
		public virtual void DatabaseHashChanged(DatabaseHash hash)
		{
			foreach (IBleDevice device in _deviceAccess.GetConnectedDevices())
			{
				device.ClientChangeAware = ClientChangeAwareOptions.Unaware;
			}
		}

		#endregion IAttributeAccess Members
	}
}
