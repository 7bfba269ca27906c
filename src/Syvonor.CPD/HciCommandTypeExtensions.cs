/*
 * Turns an HciCommandType into the HCI command opcodes that stand for it, as a lazily evaluated
 * iterator. One type can map to several opcodes, so callers must handle a sequence rather than a
 * single value. Because the method is an iterator, its exceptions are raised only when the
 * sequence is enumerated, not when the method is called.
 */
namespace Syvonor.CPD
{
    using Syvonor.Communication.Base.HCI;
    using Syvonor.HCI;
    using System;
    using System.Collections.Generic;

    public static class HciCommandTypeExtensions
    {
        public static IEnumerable<CommandOpcode> ToCommandOpcode(this HciCommandType hciCommandType)
        {
            switch (hciCommandType)
            {
                case HciCommandType.LeExtendedCreateConnection:
                    yield return CommandOpcode.LeExtendedCreateConnection;
                    break;

                case HciCommandType.LeConnectionUpdate:
                    yield return CommandOpcode.LeConnectionUpdate;
                    break;

                case HciCommandType.LeSetExtendedScanEnable:
                    yield return CommandOpcode.LeSetExtendedScanEnable;
                    // Scan enable maps to two opcodes, and both are yielded in this order.
                    yield return CommandOpcode.GnrSetScanEnable;
                    break;

                case HciCommandType.Disconnect:
                    yield return CommandOpcode.Disconnect;
                    break;

                case HciCommandType.ReadRemoteVersionInfo:
                    yield return CommandOpcode.ReadRemoteVersionInfo;
                    break;

                // ControllerOnlyCommands is a known value with no opcode, so it throws
                // InvalidOperationException, while unknown values get ArgumentException.
                case HciCommandType.ControllerOnlyCommands:
                    throw new InvalidOperationException($"Cannot map {hciCommandType}");

                default:
                    throw new ArgumentException($"Unsupported HCI command: {hciCommandType}");
            }
        }
    }
}
