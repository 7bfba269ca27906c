/*
 * Carries the connection handle and slot index of a CSS slot change, built from two values or from
 * raw event bytes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.HCI.Events
{
    [ExcludeFromCodeCoverage]
    public class CssSlotChangeEventArgs
    {
        public ConnectionHandle ConnectionHandle { get; }
        public ushort SlotIndex { get; }
        public CssSlotChangeEventArgs(UInt16 connectionHandle, UInt16 slotIndex)
        {
            this.ConnectionHandle = new ConnectionHandle(connectionHandle);
            this.SlotIndex = slotIndex;
        }

        public CssSlotChangeEventArgs(byte[] data)
        {
            // Unpacks two 16-bit fields into a temporary instance and copies them across, since a
            // class constructor cannot replace this.
            var temp = StructPack.Unpack<CssSlotChangeEventArgs>("HH", data);

            this.ConnectionHandle = temp.ConnectionHandle;
            this.SlotIndex = temp.SlotIndex;
        }

        public override string ToString()
        {
            return $"Connection Handle: {this.ConnectionHandle}, Slot Index: {this.SlotIndex}";
        }
    }
}
