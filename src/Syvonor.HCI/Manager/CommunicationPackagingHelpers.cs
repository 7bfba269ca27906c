using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.HCI.Manager.Event;
using System;

namespace Syvonor.HCI.Manager
{
    /// <summary>
    /// Handles the packaging of data
    /// </summary>
    public static class CommunicationPackagingHelpers
    {
        /// <summary>
        /// Prepares data for logging
        /// </summary>
        /// <param name="packetType"></param>
        /// <param name="headerData"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] ReconstructPacketForLogging(HciPacketType packetType, byte[] headerData, byte[] data)
        {
            // Neither array may be null. Empty arrays give a 1-byte copy holding only the packet
            // type indicator.
            var headerLength = headerData.Length;
            // One leading byte for the packet type, for example header 2 + data 10 gives 13 bytes.
            var logData = new byte[1 + headerLength + data.Length];

            logData[0] = (byte)packetType; // Indicator
            Buffer.BlockCopy(headerData, 0, logData, 1, headerLength); // Event header
            Buffer.BlockCopy(data, 0, logData, 1 + headerLength, data.Length); // Event data

            return logData;
        }

        /// <summary>
        /// Return the event code with additional information if it is an event code that we can identify additional information for.
        /// </summary>
        /// <param name="eventManager"></param>
        /// <param name="eventCode"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string GetEventCodeString(IEventManager eventManager, HciEvent eventCode, byte[] data)
        {
            // Every case that cannot decode falls through to the plain enum name, so the method
            // never fails on short data.
            switch (eventCode)
            {
                // Command Complete
                case HciEvent.CommandComplete when data.Length > 5:
                    {
                        // 0x0E length(1) NumHCI_CommandPackets(1) CommandOpcode(2) ReturnParameters(0-253)
                        var opcode = (ushort)((data[5] << 8) | data[4]);
                        var commandComplete = eventManager.GetRegisteredOpcodeText_Received(
                            opcode,
                            data,
                            6);

                        return $"{eventCode} ({commandComplete})";
                    }

                // Command Status
                case HciEvent.CommandStatus when data.Length > 6:
                    {
                        // 0x0F length(1) Status(1) NumHCI_CommandPackets(1) CommandOpcode(2)
                        var opcode = (ushort)((data[6] << 8) | data[5]);
                        var commandStatus = eventManager.GetRegisteredOpcodeText_Received(
                            opcode,
                            data,
                            7);

                        return $"{eventCode} ({commandStatus})";
                    }

                // Vendor Event
                case HciEvent.VendorEvent:
                    {
                        // data[3] is needed, so at least 4 bytes are required. Otherwise only the
                        // plain event name is returned.
                        if (data.Length > 3)
                        {
                            // [0] = Command(1)
                            // [1] = ParmaLen(1)
                            // [2] = SubCommand(2)
                            switch (data[3])
                            {
                                case 0xFC:
                                    return "VendorEvent (Proximity Beacon)";

                                case 0xFE:
                                    {
                                        // The AFH type byte at [4] is optional, and "Unknown" is
                                        // shown when it is absent.
                                        var text = data.Length > 4 ? ((AfhEventType)data[4]).ToString() : "Unknown";
                                        return $"VendorEvent (AFH Data : {text})";
                                    }
                            }
                        }
                        break;
                    }
            }

            return eventCode.ToString();
        }
    }
}
