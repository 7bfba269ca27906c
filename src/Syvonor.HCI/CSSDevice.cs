/*
 * Holds the mutable per-connection state for one device: its handle, priority, index, current
 * slot, a slot-change flag and four octet limits that all start at 27, plus a StoreOctets flag.
 * The first constructor leaves the handle at its default and sets no slot. The second sets the
 * handle and slot directly. The class does no locking, so callers coordinate access to its public
 * fields.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.HCI
{
    public class CSSDevice
	{
		public ConnectionHandle ConnectionHandle;
		public ConnectionPriority ConnectionPriority;
		public int Index;
		public int CurrentSlotIndex;
		public bool SetSlotInProgress;

		public int CurrentMaxTxOctets = 27;
		public int CurrentMaxRxOctets = 27;
		public int SetByHostMaxTxOctets = 27;
		public int SetByHostMaxRxOctets = 27;
		public bool StoreOctets = true;

        public CSSDevice(ConnectionPriority connectionPriority, int index)
        {
            ConnectionPriority = connectionPriority;
            Index = index;
            // Starts at -1 rather than the int default of 0, so a device built without a handle
            // does not look as if it already holds slot 0.
            CurrentSlotIndex = -1;
        }

		public CSSDevice(ConnectionHandle connectionHandle, ConnectionPriority connectionPriority, int index, int currentSlotIndex)
		{
			ConnectionHandle = connectionHandle;
			ConnectionPriority = connectionPriority;
			Index = index;
			CurrentSlotIndex = currentSlotIndex;
		}

        [ExcludeFromCodeCoverage]
		public override string ToString()
		{
            // Each field goes on its own tab-indented line ending in CRLF, so the text can be
            // logged as one multi-line block.
            return "CSS device:\r\n" +
            $"\tConnection handle: {ConnectionHandle},\r\n" +
            $"\tPriority: {ConnectionPriority}\r\n" +
            $"\tIndex: {Index},\r\n" +
            $"\tCurrent slot: {CurrentSlotIndex},\r\n" +
            $"\tSetSlotInProgress: {SetSlotInProgress}\r\n";
		}
	}
}
