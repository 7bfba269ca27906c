/*
 * Watches Windows plug-and-play changes through a WMI query and raises OnAirLinkUSBEvent when a
 * matching dongle is plugged or unplugged. StartMonitor records the BusMonitorFlags and starts a
 * ManagementEventWatcher. Each arriving event passes a chain of filters in WatcherOnEventArrived
 * before the handler runs: the event type must be allowed by the flags, the vendor id must equal
 * CyveZoVid, the product id must map to an allowed device type, and, when a device path was given
 * to the constructor, the USB port must match. StopMonitor or Dispose detach and release the
 * watcher, and Dispose also drops all subscribers first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.Logging;
using Syvonor.Communication.Base;

namespace Syvonor.NoahLink
{
	public sealed class AirLinkBusManager : IAirLinkBusManager, IDisposable
	{
		private const int AirLinkPid = 3;			// 0x003 --> NoahLINK
		private const int HidPid = 5;               // 0x005 --> HID
		private const int CyveZoVid = 5872;		// 0x16f0
		/// <summary>
		/// Captures the hex digits after VID_ and PID_ in a PnP device id, ignoring case;
		/// GetVidAndPid uses only the first match.
		/// </summary>
		private static readonly Regex VidPidMatchExpr = new Regex(@"VID_([0-9A-F]+)&PID_([0-9A-F]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private readonly string _devicePath;
		/// <summary>
		/// Set to -1 when the path could not be parsed. It stays 0 when the constructor got a null
		/// path, and in that case it is never compared.
		/// </summary>
		private readonly int _portNr;

		/// <summary>
		/// Read on every event. Changing it needs StopMonitor first, because StartMonitor returns
		/// early while the monitor is running.
		/// </summary>
		private BusMonitorFlags _eventFlags; 
		private ManagementEventWatcher _eventWatcher;

		public event AsyncEventHandler<BusEventArgs> OnAirLinkUSBEvent;

		private static ILogger Logger => LogManager.GetLogger<AirLinkBusManager>();

		public bool IsRunning { get; private set; }

		public AirLinkBusManager(string devicePath)
		{
			_devicePath = devicePath;

			if (devicePath != null)
			{
				_portNr = SafeGetUsbPort(devicePath);
			}
		}

		[SuppressMessage("ReSharper", "ArrangeThisQualifier")]
		private bool IsWatchingSpecificPort => _devicePath != null;

		public bool StartMonitor(BusMonitorFlags eventFlags)
		{
			var wasStarted = false;
			if (IsRunning)
			{
				return true;
			}

			// Only warns; the watcher still starts, and incoming events are then compared against
			// port -1.
			if(_portNr == -1)
			{
				Logger.Warn("StartMonitor: Invalid port number. Monitor not started!");
			}

			_eventFlags = eventFlags;

			try
			{
				_eventWatcher = new ManagementEventWatcher();
				_eventWatcher.EventArrived += WatcherOnEventArrived;
				// Marks that the handler is attached, so the catch block detaches it only when it
				// really was.
				wasStarted = true;

				// 2 or 1 = seconds in the interval (From WMI-Doc: WITHIN: Specifies the polling interval. For more information, see Intrinsic and Extrinsic Events. INT is required.)
				var eventQuery = new WqlEventQuery(@"SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");

				_eventWatcher.Query = eventQuery;
				_eventWatcher.Start();
				// Set only after Start succeeds. On failure the watcher object stays in
				// _eventWatcher with IsRunning false, and only Dispose releases it.
				IsRunning = true;

				if (IsWatchingSpecificPort)
				{
					Logger.Debug("Monitor started. Listening for specific device: {0} - {1}", _portNr, _eventFlags);
				}
				else
				{
					Logger.Debug("Monitor started. Listening for specific device - {0}", _eventFlags);
				}
			}
			catch (Exception ex)
			{
				// WMI Service may be down.
				Logger.Warn(ex, "Unable to start Monitor. Probably a WMI problem?");

				if (wasStarted)
				{
					_eventWatcher.EventArrived -= WatcherOnEventArrived;
				}

				return false;
			}

			return true;
		}

		public void StopMonitor()
		{
			if (!IsRunning)
			{
				return;
			}

			_eventWatcher.EventArrived -= WatcherOnEventArrived;
			_eventWatcher.Stop();
			DisposeEventWatcher();
			IsRunning = false;
			Logger.Debug("Monitor stopped");
		}

		/// <summary>
		/// Runs as async void on the WMI callback, so every exception is caught and logged here
		/// instead of escaping. The event delegate is copied to a local first, so a concurrent
		/// Dispose that nulls the event cannot make it null between the check and the call.
		/// </summary>
		private async void WatcherOnEventArrived(object sender, EventArrivedEventArgs e)
		{
			Logger.Debug("Event received");
			var eventDisconnect = OnAirLinkUSBEvent;
			if (eventDisconnect == null)
			{
				return;
			}

			try
			{
				var instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
				if (instance == null)
				{
					return;
				}

				var deviceId = GetDeviceId(instance);
				if (deviceId == null)
				{
					return;
				}

				// For example, a deletion event when the flags contain only MonitorPlugEvent maps
				// to None and is dropped here.
				var eventType = GetAndMapEventType(e.NewEvent);
				if (eventType == BusEventType.None)
				{
					return;
				}

				GetVidAndPid(deviceId, out var vid, out var pid);
				if (vid == -1 || pid == -1)
				{
					return;
				}

				// Check that it is a native NoahLINK Wireless Dongle
				if (vid != CyveZoVid)
				{ return; }


				var deviceType = GetDeviceType(pid);
				if (!IsRelevantDeviceType(deviceType))
				{
					return;
				}

				// With a null device path this check is skipped, and matching dongles on any port
				// are reported.
				if (IsWatchingSpecificPort)
				{
					if (!IsOurDeviceId(deviceId))
					{
						return;
					}
				}

				ApiLoggingHelpers.LogApiCall(Logger, "NoahLink Disconnect EVENT");
				var args = new BusEventArgs(deviceId, eventType, deviceType, vid, pid);
				// No cancellation token exists on this path, so the handler receives an empty one.
				await InvokeUserHandlerAsync(eventDisconnect, args, default(CancellationToken)).ConfigureAwait(false);
			}
			catch(Exception ex)
			{
				Logger.Error(ex, "Exception in WatcherOnEventArrived ({0})", ex.Message);
			}
		}

		private BusEventType GetAndMapEventType(ManagementBaseObject newEvent)
		{
			var eventType = GetEventType(newEvent);
			if (eventType == BusEventType.PlugEvent && _eventFlags.HasFlag(BusMonitorFlags.MonitorPlugEvent))
			{
				return BusEventType.PlugEvent;
			}

			if (eventType == BusEventType.UnplugEvent && _eventFlags.HasFlag(BusMonitorFlags.MonitorUnplugEvent))
			{
				return BusEventType.UnplugEvent;
			}

			return BusEventType.None;
		}

		/// <summary>
		/// __InstanceModificationEvent, which the __InstanceOperationEvent query also delivers,
		/// maps to None.
		/// </summary>
		private static BusEventType GetEventType(ManagementBaseObject newEvent)
		{
			var className = newEvent.ClassPath.ClassName;
			switch (className)
			{
				case "__InstanceCreationEvent":
					return BusEventType.PlugEvent;

				case "__InstanceDeletionEvent":
					return BusEventType.UnplugEvent;
			}

			return BusEventType.None;
		}

		/// <summary>
		/// Exceptions from subscribers are logged as warnings and not rethrown, so a failing
		/// handler never reaches the WMI thread.
		/// </summary>
		private async Task InvokeUserHandlerAsync(AsyncEventHandler<BusEventArgs> handler, BusEventArgs args, CancellationToken cancellationToken)
		{
			try
			{
				await handler(this, args, cancellationToken).ConfigureAwait(false);
			}
			catch(Exception ex)
			{
				Logger.Warn(ex, "Exception in OnUSBDisconnect event ({0})", ex.Message);
			}
		}

		private static string GetDeviceId(ManagementBaseObject instance)
		{
			// Returns null when the property value is not a string, and the caller then ignores
			// the event.
			return instance.Properties["DeviceID"].Value as string;
		}

		private bool IsOurDeviceId(string deviceId)
		{
			var port = SafeGetUsbPort(deviceId);
			Logger.Debug("USB NoahLINK Wireless Disconnect for port {0} detected", port);

			return port == _portNr;
		}

		private static BusEventDeviceType GetDeviceType(int pid)
		{
			switch (pid)
			{
				case AirLinkPid:
					return BusEventDeviceType.AirLink;

				case HidPid:
					return BusEventDeviceType.HID;
			}

			return BusEventDeviceType.None;
		}

		private bool IsRelevantDeviceType(BusEventDeviceType deviceType)
		{
			if (_eventFlags.HasFlag(BusMonitorFlags.MonitorAirLink) && deviceType == BusEventDeviceType.AirLink)
			{
				return true;
			}

			if (_eventFlags.HasFlag(BusMonitorFlags.MonitorHID) && deviceType == BusEventDeviceType.HID)
			{
				return true;
			}

			return false;
		}

		// Example of a device id that could end up here:
		//
		// "USB\\VID_1782&PID_0010&MI_01\\542782168&0&0001"
		// The expected splatter is 0x1782, 0x0010
		//
		public static void GetVidAndPid(string deviceId, [SuppressMessage("ReSharper", "RedundantAssignment")] out int vid, [SuppressMessage("ReSharper", "RedundantAssignment")] out int pid)
		{
			vid = -1;
			pid = -1;

			if (string.IsNullOrEmpty(deviceId))
			{
			 	return;
			}

			try
			{
				var pairs =
					from Match m in VidPidMatchExpr.Matches(deviceId).Cast<Match>()
					select new {Vid = m.Groups[1].ToString(), Pid = m.Groups[2].ToString()};

				var v = pairs.FirstOrDefault();
				if (v != null)
				{
					vid = int.Parse(v.Vid, NumberStyles.HexNumber);
					pid = int.Parse(v.Pid, NumberStyles.HexNumber);
				}
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Error parsing '{0}'", deviceId);
			}
		}

		/// <summary>
		/// Returns -1 both when DevicePathHelpers reports -1 and when it throws. The final warning
		/// is logged in either case, including calls from IsOurDeviceId.
		/// </summary>
		private static int SafeGetUsbPort(string devicePath)
		{
			try
			{
				var portNr = DevicePathHelpers.GetPortFromDeviceId(devicePath);
				if (portNr != -1)
				{
					return portNr;
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Unable to parse device-path '{0}'", devicePath);
			}

			Logger.Warn("Unable to start Monitor!");

			return -1; // Unknown port
		}

		/// <summary>
		/// Can be called repeatedly: the null check returns early once the field is cleared, and
		/// removing a handler that is not attached has no effect. Exceptions from detaching or
		/// disposing are swallowed, so cleanup always reaches the final assignment.
		/// </summary>
		private void DisposeEventWatcher()
		{
			if (_eventWatcher == null)
			{
				return;
			}

			try
			{
				_eventWatcher.EventArrived -= WatcherOnEventArrived;
			}
			catch (Exception)
			{
			}

			try
			{
				_eventWatcher.Dispose();
			}
			catch (Exception)
			{
			}

			_eventWatcher = null;
		}

		public void Dispose()
		{
			OnAirLinkUSBEvent = null;
			StopMonitor();
			// Needed because StopMonitor returns early when IsRunning is false; without this call,
			// a watcher left by a failed StartMonitor would not be disposed.
			DisposeEventWatcher();
		}
	}
}
