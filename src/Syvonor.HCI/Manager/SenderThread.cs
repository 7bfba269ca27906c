/*
 * Runs the HCI send loop on a worker thread. Producers fill the queues behind the TryGetData
 * delegates or call SendSecurityManagerCommand, and the communication manager's send event wakes
 * the loop. Each wake drains outgoing items, trying ACL data first, then HCI commands, then queued
 * security-manager commands, and writes each through the device I/O wrapper with its HCI packet
 * type. The loop ends when the worker's token is cancelled, which is forwarded to a private token
 * source, or when WaitSendEvent returns false. The shared countdown event is raised on start and
 * signalled on exit, so shutdown can wait for this thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	/// <summary>
	/// Sender worker thread
	/// </summary>
	public sealed class SenderThread : WorkerThreadBase
	{
		#region [Delegates]
		/// <summary>
		/// Returns command text or null if not command not found
		/// </summary>
		/// <param name="opcodeValue">CommandOpcode value</param>
		/// <param name="fullBuffer">Full command buffer</param>
		/// <param name="index">index of opcode in fullBuffer</param>
		/// <returns>command text or null</returns>
		public delegate string GetCommandOpcodeDelegate(ushort opcodeValue, byte[] fullBuffer, int index);

		/// <summary>
		/// Try to get data to be send
		/// </summary>
		/// <returns>If data to process CommandToSend; otherwise null</returns>
		public delegate CommandToSend TryGetDataFromCommandQueueDelegate();

		/// <summary>
		/// Try to get data to be send
		/// </summary>
		/// <returns>If data to process Byte[]; otherwise null</returns>
		public delegate byte[] TryGetDataFromDataQueueDelegate();

		/// <summary>
		/// Try to get data to be send
		/// </summary>
		/// <returns>If data to process CommandToSend; otherwise null</returns>
		public delegate CommandToSend TryGetDataFromSMCommandQueueDelegate();

		#endregion

		#region [Fields]
		private readonly IDeviceIoWrapper _deviceIoWrapper;
		private readonly IDevice _device;
		private readonly CountdownEvent _closeDownEvent;
		private readonly ICommunicationManager _communicationManager;
		private readonly IPerfCounterHelper _perfCounterHelper;
		private readonly CancellationTokenSource _privateCts;
		/// <summary>
		/// Holds the commands queued by SendSecurityManagerCommand; ConcurrentBag keeps no
		/// insertion order, so several queued commands may go out in any order.
		/// </summary>
		private readonly ConcurrentBag<byte[]> _securityManagerCommands;
		private bool _disposed;
		#endregion

		#region [Properties]
		private static ILogger Logger
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return LogManager.GetLogger<SenderThread>();
			}
		}

		#endregion

		#region Fields holding delegate methods
		public TryGetDataFromDataQueueDelegate TryGetDataFromDataQueue;

		public TryGetDataFromCommandQueueDelegate TryGetDataFromCommandQueue;

		public TryGetDataFromSMCommandQueueDelegate TryGetDataFromSMCommandQueue;

		public GetCommandOpcodeDelegate GetCommandOpcode;
		#endregion

		public SenderThread(IDevice device,
			CountdownEvent closeDownEvent,
			ICommunicationManager communicationManager,
			IPerfCounterHelper perfCounterHelper,
			IDeviceIoWrapper deviceIoWrapper)
		{
			_device = device.ThrowIfNull(nameof(device));
			_closeDownEvent = closeDownEvent.ThrowIfNull(nameof(closeDownEvent));
			_communicationManager = communicationManager.ThrowIfNull(nameof(communicationManager));
			_perfCounterHelper = perfCounterHelper.ThrowIfNull(nameof(perfCounterHelper));
			_deviceIoWrapper = deviceIoWrapper.ThrowIfNull(nameof(deviceIoWrapper));
			_privateCts = new CancellationTokenSource();
			_securityManagerCommands = new ConcurrentBag<byte[]>();
		}

		public void SendSecurityManagerCommand(byte[] command)
		{
			if (command == null)
				throw new ArgumentNullException(nameof(command));

			// The command is added before the signal so that the woken loop finds it.
			_securityManagerCommands.Add(command);
			_communicationManager.SignalHciPacketToSend();
		}

		protected override void WorkerMethod(CancellationToken cancellationToken, bool restartedFromException)
		{
			Thread.CurrentThread.Name = "HCI Sender Thread";

			if (GlobalThreadSettings.ReaderThreadPriority != ThreadPriority.Normal)
				Thread.CurrentThread.Priority = GlobalThreadSettings.WriterThreadPriority;

			Logger.Debug("Writer Thread priority: {0}", Thread.CurrentThread.Priority);

			// Paired with SafeSignal in the finally block, so the countdown event counts this
			// thread as running until the loop has exited.
			_closeDownEvent.SafeAddCount();

			// Register callback for Cancellation token
			cancellationToken.Register(CancelSenderThreadCallback);

			Logger.Debug("SenderThread is running");

			try
			{
				// The private token, not the outer one, goes to the communication manager; the
				// callback registered above cancels it when the outer token is cancelled.
				_communicationManager.SetCancellationToken(_privateCts.Token);

				while (!_privateCts.Token.IsCancellationRequested)
				{
					// The outer token is checked on each pass, and its cancellation throws
					// OperationCanceledException, which is caught below as a normal exit;
					// WaitSendEvent returning false breaks out instead.
					cancellationToken.ThrowIfCancellationRequested();

					// Wait for signal
					if (!_communicationManager.WaitSendEvent())
						break;

					Logger.Debug("Signalled.");

					bool signalProcessed = true;
					bool anythingProcessed;

					// Drains until a full pass finds nothing. After any item the pass restarts at
					// the data queue, so commands go out only when no data is waiting, and
					// security-manager commands only when neither is. signalProcessed stays true
					// only if the first pass found nothing.
					do
					{
						anythingProcessed = TryProcessData();

						if (!anythingProcessed)
							anythingProcessed = TryProcessCommands();

						if (!anythingProcessed)
							anythingProcessed = TryProcessSecurityManagerCommands();

						if (anythingProcessed)
							signalProcessed = false;
					} while (anythingProcessed);

					if (signalProcessed)
						Logger.Debug("Signalled but no data or command to process.");
				}

				Logger.Debug("SenderThread: Cancellation signalled. Exiting!");
			}
			catch (OperationCanceledException)
			{
				// End thread
				Logger.Debug("SenderThread: Cancellation signalled (ex). Exiting!");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Exception in SenderThread ({0})", ex.Message);
				// Rethrows after logging and keeps the original stack trace.
				ExceptionDispatchInfo.Capture(ex).Throw();
			}
			finally
			{
				Logger.Debug("Shutdown SenderThread");
				_closeDownEvent.SafeSignal();
			}
		}

		private void CancelSenderThreadCallback()
		{
			// After Dispose the token source is disposed, so a late cancellation callback must not
			// touch it.
			if (_disposed)
				return;

			Logger.Debug("CancelSenderThreadCallback()");

			_privateCts.SafeCancel();
		}

		private bool TryProcessData()
		{
			byte[] toSend = TryGetDataFromDataQueue?.Invoke();

			if (toSend == null)
				return false;

			byte[] actualDataBuffer = PackingHelpers.Combine((byte)HciPacketType.Data, toSend);

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("#HCICOM# #SEND# HCI Send Data:\r\n{0}", actualDataBuffer.DebugBufferToString());
				Logger.Debug("#SPECIAL# SEND {0}", DataLogMapper.SendHci(actualDataBuffer));
			}

			try
			{
				WriteToDevice(actualDataBuffer);
				_perfCounterHelper.Att_IncrPacketsSend();
			}
			catch (Exception ex)
			{
				// A failed write is logged and the item still counts as processed, so it is
				// dropped rather than retried and the drain loop moves on.
				Logger.Error(ex, "Exception in Write (TryProcessData) ({0})", ex.Message);
			}

			return true;
		}

		private bool TryProcessSecurityManagerCommands()
		{
			if (!_securityManagerCommands.TryTake(out byte[] toSend))
				return false;

			// Passes the type byte, the command length and the command bytes to StructPack.Pack to
			// form the packet.
			byte[] actualDataBuffer = StructPack.Pack("BH b", (byte)HciPacketType.SecurityManager, toSend.Length, toSend);

			if (Logger.IsDebugEnabled)
				Logger.Debug("#HCICOM# #SEND# HCI Send SM Command:\r\n" + toSend.ToHexString());

			try
			{
				WriteToDevice(actualDataBuffer);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Exception in Write (TryProcessSecurityManagerCommands) " + ex.Message);
			}

			return true;
		}

		private bool TryProcessCommands()
		{
			TryGetDataFromCommandQueueDelegate tryFunc = TryGetDataFromCommandQueue;

			if (tryFunc == null)
				return false;

			CommandToSend toSend = tryFunc();

			if (toSend == null)
				return false;

			byte[] actualDataBuffer = PackingHelpers.Combine((byte)HciPacketType.Command, toSend.Data);

			if (Logger.IsDebugEnabled)
			{
				string sendCommandText = GetSendCommandText(actualDataBuffer);
				Logger.Debug("#HCICOM# #SEND# HCI Send Command{0} (id: {1}):\r\n{2}", sendCommandText, toSend.Identifier,
					actualDataBuffer.ToHexString());
			}

			try
			{
				WriteToDevice(actualDataBuffer);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Exception in Write (TryProcessCommands) {0}", ex.Message);
			}

			return true;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void WriteToDevice(byte[] actualDataBuffer) => _deviceIoWrapper.Write(_device, actualDataBuffer);

		private string GetSendCommandText(byte[] data)
		{
			// Index 0 holds the packet type byte, so the opcode is read from bytes 1 and 2; a
			// buffer of 2 bytes or fewer gets no text.
			if (data.Length > 2)
			{
				ushort commandOpcodeValue = BitConverter.ToUInt16(data, 1);
				string val = GetCommandOpcodeText(commandOpcodeValue, data);
				return " (" + val + ")";
			}
			return string.Empty;
		}

		private string GetCommandOpcodeText(ushort opcodeValue, byte[] fullBuffer)
		{
			GetCommandOpcodeDelegate tryFunc = GetCommandOpcode;

			if (tryFunc != null)
			{
				string val = tryFunc(opcodeValue, fullBuffer, 4);

				if (val != null)
					return val;
			}

			// Used when no delegate is set or it returns null; X2 sets only a minimum width, so
			// opcode 0x2005 prints as Opcode : 0x2005.
			return string.Format("Opcode : 0x{0:X2}", opcodeValue);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_disposed)
			{
				_disposed = true;

				// Clearing these delegates makes TryProcessData, TryProcessCommands and the opcode
				// lookup find no source afterward.
				TryGetDataFromDataQueue = null;
				TryGetDataFromCommandQueue = null;
				GetCommandOpcode = null;

				_privateCts.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
