/*
 * Runs the loop that reads packets from the device and hands them to the registered handlers. The
 * constructor wires the package reader to this class. The reader pulls bytes through
 * ReadFromDevice, resets the device buffer before each packet, and calls back for each packet
 * kind. Each callback forwards to the matching public delegate and updates performance counters.
 * WorkerMethod keeps driving the reader until its token is cancelled; cancellation closes the
 * device. The countdown event is raised on entry and signalled on exit, so shutdown code can wait
 * for this thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.HCI.Exceptions;
using Syvonor.HCI.Manager.PackageReader;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	public sealed class ReaderThread : WorkerThreadBase
	{
		private readonly IDeviceIoWrapper _deviceIoWrapper;
		private readonly IDevice _device;
		
		private readonly CountdownEvent _closeDownEvent;
		private readonly IPerfCounterHelper _perfCounterHelper;
		private readonly IBlePackageReader _blePackageReader;
		/// <summary>
		/// Counts L2CAP data packets; it is incremented with Interlocked.
		/// </summary>
		private long _hciDataPacketSequenceNr;
		private CancellationToken _cancellationToken;
		private bool _disposed;

		/// <summary>
		/// A single shared zero-length array is returned for zero-byte reads, so none is allocated
		/// per call.
		/// </summary>
		private static readonly byte[] EmptyResult = new byte[0];

		private static ILogger Logger => LogManager.GetLogger<ReaderThread>();

		public ProcessL2CAPDataDelegate L2CAPDataReceived { get; set; }
		public ProcessHCILeMetaEventDelegate HciLeMetaEventReceived { get; set; }
		public ProcessHCIEventDelegate HciEventReceived { get; set; }
		public ProcessSecurityCommandResponse SecurityCommandResponseReceived { get; set; }
		public long HciDataPacketSequenceNr => _hciDataPacketSequenceNr;

		public ReaderThread(IDevice device, CountdownEvent closeDownEvent, IPerfCounterHelper perfCounterHelper, IDeviceIoWrapper deviceIoWrapper,  IBlePackageReader blePackageReader)
		{
			_device = device ?? throw new ArgumentNullException(nameof(device));
			_closeDownEvent = closeDownEvent ?? throw new ArgumentNullException(nameof(closeDownEvent));
			_perfCounterHelper = perfCounterHelper ?? throw new ArgumentNullException(nameof(perfCounterHelper));
			_deviceIoWrapper = deviceIoWrapper ?? throw new ArgumentNullException(nameof(deviceIoWrapper));
			_blePackageReader = blePackageReader ?? throw new ArgumentNullException(nameof(blePackageReader));

			// The callbacks are set here, before the thread runs, so the package reader's first
			// read already goes through ReadFromDevice.
			_blePackageReader.ReadFromDeviceCallback = ReadFromDevice;
			_blePackageReader.BeginNewPackageRead = () => _device.ResetReadBuffer();
			_blePackageReader.ProcessL2CapData = ProcessL2CapData;
			_blePackageReader.ProcessHciEvent = ProcessHciEvent;
			_blePackageReader.ProcessHciLeMetaEvent = ProcessHciLeMetaEvent;
			_blePackageReader.ProcessHciSMResponse = ProcessSecurityManagerResponse;
		}
		protected override void WorkerMethod(CancellationToken cancellationToken, bool restartedFromException)
		{
			Thread.CurrentThread.Name = "HCI Reader Thread";
			if (GlobalThreadSettings.ReaderThreadPriority != ThreadPriority.Normal)
			{
				Thread.CurrentThread.Priority = GlobalThreadSettings.ReaderThreadPriority;
			}

			Logger.Debug("Reader Thread priority: {0}", Thread.CurrentThread.Priority);

			// The token is stored because ReadFromDevice is called by the package reader without
			// one and must stop retrying once cancellation is requested.
			_cancellationToken = cancellationToken;
			// On cancellation, the device is closed from this callback rather than from the loop.
			_cancellationToken.Register(CancelReaderThreadCallback);

			// This is paired with SafeSignal in the finally block, so the count is released
			// however the loop ends.
			_closeDownEvent.SafeAddCount();

			// A failed initialization is only logged by RestartReader, and the loop starts anyway.
			if (!_device.IsInitialized)
			{
				Logger.Debug("Device not initialized. Reinitializing ...");
				RestartReader();
			}

			Logger.Debug("ReaderThread running");

			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					ReadAndProcessReceivedData();
				}
				Logger.Debug("ReaderThread: Cancellation signalled. Exiting!");
			}
			catch (OperationCanceledException)
			{
				Logger.Debug("ReaderThread: Cancellation signalled (ex). Exiting!");
			}
			catch (Exception e)
			{
				// Any other exception is logged and the method returns, so the read loop is not
				// re-entered here.
				Logger.Error(e, "Exception in ReaderThread ({0})", e.Message);
			}
			finally
			{
				Logger.Debug("Shutdown ReaderThread");

				_closeDownEvent.SafeSignal();
			}
		}

		private  void CancelReaderThreadCallback()
		{
			// After Dispose, the device is no longer closed from this callback.
			if (!_disposed)
			{
				Logger.Debug("CancelReaderThreadCallback()");

				try
				{
					Logger.Debug("Closing underlying device (to shutdown reader thread)");
					_device.Close();
				}
				catch (Exception e)
				{
					Logger.Error(e, "Error canceling reader thread");
				}
			}
		}

		private void ReadAndProcessReceivedData()
		{
			_blePackageReader.ReadAndProcessData();
		}

		private void ProcessSecurityManagerResponse(byte[] responseData, IncomingPacketInfo packetInfo)
		{
			SecurityCommandResponseReceived?.Invoke(responseData, packetInfo);
		}

		private void ProcessHciLeMetaEvent(HciLeMetaEvent subEventCode, byte[] eventData, byte[] headerData, IncomingPacketInfo packetInfo)
		{
			// The public delegates take packetInfo before headerData, so the arguments are
			// reordered here; the same applies to the other forwarders.
			HciLeMetaEventReceived?.Invoke(subEventCode, eventData, packetInfo, headerData);
			_perfCounterHelper.Hci_IncrEventsReceived();
		}

		private void ProcessHciEvent(HciEvent eventCode, byte[] eventData, byte[] headerData, IncomingPacketInfo packetInfo)
		{
			HciEventReceived?.Invoke(eventCode, eventData, packetInfo, headerData);
			_perfCounterHelper.Hci_IncrEventsReceived();
		}

		private void ProcessL2CapData(ConnectionHandle connectionHandle, byte[] data, AclPacketBoundaryFlags pbFlags, byte[] headerData, IncomingPacketInfo packetInfo)
		{
			L2CAPDataReceived?.Invoke(connectionHandle, data, pbFlags, packetInfo, headerData);
			// The counter rises for every L2CAP packet, even when no handler is attached.
			Interlocked.Increment(ref _hciDataPacketSequenceNr);
			_perfCounterHelper.Att_IncrPacketsReceived();
		}

		private void RestartReader()
		{
			try
			{
				Logger.Debug("Reinitializing underlying device");

				_device.Initialize();
			}
			catch (Exception e)
			{
				Logger.Error(e, "Error restarting reader");
			}
		}

		private byte[] ReadFromDevice(int bytesToRead)
		{
			// A zero-byte request returns without touching the device.
			if (bytesToRead == 0)
				return EmptyResult;

			while (!_cancellationToken.IsCancellationRequested)
			{
				try
				{
					var bytesRead = _deviceIoWrapper.Read(_device, bytesToRead);

					// A null from the wrapper is passed on as null to the package reader.
					if (bytesRead == null)
						return null;

					// An empty read is retried while the token is not cancelled.
					if (bytesRead.Length == 0)
						continue;

					// A read of the wrong length throws HciException, which the general catch
					// below logs and rethrows.
					if (bytesRead.Length != bytesToRead)
					{
						throw new HciException("Error reading USB data. Expected {0} bytes but got {1}", bytesToRead, bytesRead.Length);
					}

					return bytesRead;
				}
				catch (DeviceTimeoutException)
				{
					// Do nothing!
				}
				catch (AggregateException at)
				{
					var ignore = false;
					var retry = false;

					// The handler returns true for every inner exception, so Handle itself never
					// throws; the flags only record what was seen. Example: an inner timeout plus
					// a cancellation sets both flags, and the retry wins. A disposal alone returns
					// null.
					at.Handle(e =>
					{
						if (e is DeviceTimeoutException)
						{
							retry = true;
							ignore = true;
						}
						else if (e is OperationCanceledException)
						{
							ignore = true;
						}
						else if (e is ObjectDisposedException)
						{
							ignore = true;
						}
						return true;
					});

					if (ignore)
					{
						if (retry)
							continue;

						return null;
					}

					// Inner exceptions of other kinds are logged and rethrown flattened;
					// ExceptionDispatchInfo keeps the original stack trace.
					Logger.Error(at, "ReadFromDevice: Unhandled aggregate exception ({0})", at.Flatten().Message);

					ExceptionDispatchInfo.Capture(at.Flatten()).Throw();
				}
				catch (Exception e)
				{
					Logger.Error(e, "ReadFromDevice: Unhandled exception ({0})", e.Message);

					ExceptionDispatchInfo.Capture(e).Throw();
				}
			}
			// This is reached only after cancellation is requested.
			return null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_disposed)
			{
				_disposed = true;

				// Clearing the delegates means packets processed after Dispose reach no handler.
				L2CAPDataReceived = null;
				HciLeMetaEventReceived = null;
				HciEventReceived = null;
				SecurityCommandResponseReceived = null;
			}

			base.Dispose(disposing);
		}

		public delegate void ProcessHCIEventDelegate(HciEvent eventCode, byte[] eventData, IncomingPacketInfo packetInfo, byte[] headerData);
		public delegate void ProcessHCILeMetaEventDelegate(HciLeMetaEvent subEventCode, byte[] eventData, IncomingPacketInfo packetInfo, byte[] headerData);
		public delegate void ProcessL2CAPDataDelegate(ConnectionHandle connectionHandle, byte[] data, AclPacketBoundaryFlags pbFlags, IncomingPacketInfo packetInfo, byte[] headerData);
		public delegate void ProcessSecurityCommandResponse(byte[] response, IncomingPacketInfo packetInfo);
	}
}
