/*
 * Reads one HCI packet at a time from a device through ReadFromDeviceCallback and hands its parts
 * to the matching processing delegate. ReadAndProcessData reads the packet-type byte and stamps
 * the packet with a sequence number and the time. A private reader then pulls the header for a
 * data, event or security-manager packet, reads the body length that header names, and invokes the
 * callback. A read that returns null ends the current packet quietly, and any delegate left unset
 * is skipped.
 */
using System;
using System.Threading;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager.PackageReader
{
	public class BlePackageReader : IBlePackageReader
	{
		#region [Fields]
		/// <summary>
		/// Counts packets whose type byte was read; the value before the increment is stamped on
		/// the packet, so the first packet gets 0.
		/// </summary>
		protected long ReceivedPacketSequenceNr = 0;
		#endregion

		#region [Properties]
		private static ILogger Logger => LogManager.GetLogger<BlePackageReader>();
		#endregion

		#region Fields holding delegate methods
		public Action BeginNewPackageRead
		{
			get; set;
		}

		public ReadFromDeviceDelegate ReadFromDeviceCallback
		{
			get;
			set;
		}

		public L2CAPDataReceivedDelegate ProcessL2CapData
		{
			get;
			set;
		}

		public HCIEventReceivedDelegate ProcessHciEvent
		{
			get;
			set;
		}

		public HCILeMetaEventReceivedDelegate ProcessHciLeMetaEvent
		{
			get;
			set;
		}

		public HCISMCommandResponseReceivedDelegate ProcessHciSMResponse
		{
			get;
			set;
		}
		#endregion

		#region [Implements IBlePackageReader]
		public virtual void ReadAndProcessData()
		{
			BeginNewPackageRead?.Invoke();

			byte[] data = ReadFromDevice(1);

			// A null type byte, for example when no ReadFromDeviceCallback is set, returns before
			// a sequence number is used.
			if (data == null)
				return;

			var incomingPacketInfo = new IncomingPacketInfo(ReceivedPacketSequenceNr, DateTime.Now);
			Interlocked.Increment(ref ReceivedPacketSequenceNr);

			var hciPacketType = (HciPacketType)data[0];

			switch (hciPacketType)
			{
				case HciPacketType.Data:
					ReadACLData(incomingPacketInfo);
					break;

				case HciPacketType.Event:
					ReadEvent(incomingPacketInfo);
					break;

				case HciPacketType.SecurityManager:
					ReadSMCommandResponse(incomingPacketInfo);
					break;

				default:
					Logger.Error("Unsupported HCI packet type received: {0} ({1:X})", hciPacketType, (byte)hciPacketType);
					break;
			}
		}
		#endregion

		private void ReadSMCommandResponse(IncomingPacketInfo incomingPacketInfo)
		{
			byte[] buffer = ReadFromDevice(sizeof(short));

			if (buffer == null)
				return;

			short commandLength = BitConverter.ToInt16(buffer, 0);

			byte[] bufferData = ReadFromDevice(commandLength);

			if (bufferData == null)
				return;

			ProcessHciSMResponse?.Invoke(bufferData, incomingPacketInfo);
		}

		private void ReadACLData(IncomingPacketInfo incomingPacketInfo)
		{
			byte[] dataLengthBuffer = ReadFromDevice(4);

			if (dataLengthBuffer == null)
				return;

			// Bytes 2 and 3 hold the 16-bit little-endian data length used as the read size.
			ushort dataLength = (ushort)(dataLengthBuffer[2] | (dataLengthBuffer[3] << 8));

			// Bytes 0x01 0x20 0x1B 0x00 give 0x2001 here on a little-endian host: boundary flags
			// (0x2001 >> 12) & 3 = 2, handle 0x001, and a body length of 0x001B = 27.
			ushort connectionHandleAndFlags = BitConverter.ToUInt16(dataLengthBuffer, 0);

			var packetBoundaryFlags = (AclPacketBoundaryFlags)((connectionHandleAndFlags >> 12) & 0x03);

			var handle = ConnectionHandle.CreateCanBeZero((ushort)(connectionHandleAndFlags & 0xFFF));

			byte[] bufferData = ReadFromDevice(dataLength);

			if (bufferData == null)
				return;

			ProcessL2CapData?.Invoke(handle, bufferData, packetBoundaryFlags, dataLengthBuffer, incomingPacketInfo);
		}

		private void ReadEvent(IncomingPacketInfo incomingPacketInfo)
		{
			byte[] eventBuffer = ReadFromDevice(2);

			if (eventBuffer == null)
				return;

			var hciEventType = (HciEvent)eventBuffer[0];

			// There is one length byte, so an event body is 0 to 255 bytes; an empty body is read
			// and passed on, except for LE meta events.
			byte dataLength = eventBuffer[1];

			if (Logger.IsTraceEnabled)
				Logger.Trace("Block on read Event data (event {0}, length: {1}):", hciEventType, dataLength);

			byte[] bufferData = ReadFromDevice(dataLength);

			if (bufferData == null)
				return;

			if (hciEventType == HciEvent.LeMetaEvent)
			{
				if (bufferData.Length == 0)
				{
					Logger.Error("Received invalid Le Meta Event (0 bytes - no sub event type)");
					return;
				}

				// The first body byte names the LE sub-event, and the whole body, that byte
				// included, is still passed on.
				var hciSubEventType = (HciLeMetaEvent)bufferData[0];
				ProcessHciLeMetaEvent?.Invoke(hciSubEventType, bufferData, eventBuffer, incomingPacketInfo);
			}
			else
			{
				ProcessHciEvent?.Invoke(hciEventType, bufferData, eventBuffer, incomingPacketInfo);
			}
		}

		protected virtual byte[] ReadFromDevice(int bytesToRead)
		{
			// Overridable read point; with no callback set it yields null, which every caller
			// treats as the end of the packet.
			return ReadFromDeviceCallback?.Invoke(bytesToRead);
		}
	}
}
