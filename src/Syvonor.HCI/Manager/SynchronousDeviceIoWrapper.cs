/*
 * Passes reads and writes straight to the device on the caller's thread; an empty read becomes the
 * shared Array.Empty instance, and a null read stays null.
 */
using Syvonor.Core.Device;
using System;
using System.Runtime.CompilerServices;

namespace Syvonor.HCI.Manager
{
	public class SynchronousDeviceIoWrapper : IDeviceIoWrapper
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public byte[] Read(IDevice device, int bytesToRead) 
		{
			byte[] data = device.Read(bytesToRead);

			if (data == null)
				return null;

			if (data.Length == 0)
				return Array.Empty<byte>();

			return data;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Write(IDevice device, byte[] data) => device.Write(data);
	}
}
