/*
 * Routes HCI events arriving from the controller to per-event handlers, and turns their payloads
 * into command responses or notifications. Events are looked up by code, and LE meta events by
 * sub-event code, in tables built once in the constructor. Each handler parses its bytes, then
 * either signals the pending command through the command manager, forwards the data through the
 * event sender, or does both. A set of opcodes that finish with Command Status, a dictionary of
 * Command Complete parsers and a value-to-opcode cache together decide which opcodes are known;
 * custom commands are added to and removed from the dictionary at runtime. The last LE Start
 * Encryption connection handle and the scan-merge flag are shared state, set by callers and read
 * while events are handled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Advertising;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.HCI.LeScan.Report;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.HCI.Events;
using Syvonor.Logging;
using Syvonor.NoahLink;

namespace Syvonor.HCI.Manager.Event
{
    /// <summary>
    /// Acts both as the event dispatcher and as the registry of opcodes. The registry answers
    /// opcode lookups for logging, and it answers them for the Command Status and Command Complete
    /// handlers here.
    /// </summary>
    public class EventManager : IEventManager, IHciEventDispatcher, IDisposable
    {
        /// <summary>
        /// Receives data-buffer sizes from LE Read Buffer Size and freed-buffer counts from Number
        /// Of Completed Packets.
        /// </summary>
        private readonly ICommunicationManager _communicationManager;
        /// <summary>
        /// Takes the command credit count from every Command Status and Command Complete, and is
        /// where parsed responses are handed to the waiting command.
        /// </summary>
        private readonly ICommandManager _commandManager;
        /// <summary>
        /// Forwards events that are not command responses, such as disconnects, PHY changes and
        /// advertising reports, to the layers above.
        /// </summary>
        private readonly IHciEventSender _hciEventSender;
        /// <summary>
        /// Holds the known connections; connection update and PHY update events are checked against
        /// it before the waiting command is signalled.
        /// </summary>
        private readonly IConnectionList _connectionList;

        /// <summary>
        /// Parses extended advertising reports. Problems it finds in the data are passed to
        /// ReportMalformedEventData, which logs them as warnings.
        /// </summary>
        private readonly EventDataParser _eventDataParser;
        /// <summary>
        /// Combines advertising reports before they are forwarded; whether it merges is controlled
        /// by _scanMergeEnabled.
        /// </summary>
        private readonly ScanReportMerger _scanReportMerger;

        #region Constructor

        /// <summary>
        /// Field initializers for the status-only set and the no-custom-data array run before this
        /// body, so GetCommandCompleteEventHandlers can already read that array. Every dependency
        /// is null-checked before any table is built.
        /// </summary>
        public EventManager(ICommunicationManager communicationManager, ICommandManager commandManager,
            IHciEventSender hciEventSender, ScanReportMerger scanReportMerger, IConnectionList connectionList)
        {
            _communicationManager = communicationManager.ThrowIfNull(nameof(communicationManager));
            _commandManager = commandManager.ThrowIfNull(nameof(commandManager));
            _hciEventSender = hciEventSender.ThrowIfNull(nameof(hciEventSender));
            _connectionList = connectionList.ThrowIfNull(nameof(connectionList));
            _scanReportMerger = scanReportMerger.ThrowIfNull(nameof(scanReportMerger));

            // The parser gets its own DataTypeDecoder instance, and it gets a static callback, so
            // it holds no reference back to this manager.
            _eventDataParser = new EventDataParser(new DataTypeDecoder(), ReportMalformedEventData);

            // -1 marks that no LE Start Encryption handle is recorded;
            // SetLeStartEncryptionConnectionHandle warns whenever it replaces a value other than
            // -1.
            _lastLeStartEncryptionConnectionHandle = -1;

            _cachedRegisteredOpcodes = new Dictionary<ushort, CommandOpcode>();

            _hciEventHandlers = GetHciEventHandlers();
            _hciLeSubEventHandlers = GetHciLeMetaEventHandlers();
            // This dictionary can be changed later by RegisterCustomHciCommand and
            // RemoveCustomHciCommand, so it starts from the built-in set rather than being fixed.
            _commandsWithCommandCompleteResponse = GetCommandCompleteEventHandlers();
        }

        /// <summary>
        /// The logger is fetched from LogManager on each access instead of being stored in a field.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<EventManager>();

        #endregion

        /// <summary>
        /// Resolves a raw 16-bit opcode value to a known CommandOpcode. The cache is checked first,
        /// then the status-only set, then the keys of the Command Complete dictionary, matching on
        /// Value each time. The first match found is cached, so a second lookup of the same value
        /// is a single dictionary hit. A value that matches nothing returns null and is not cached,
        /// so every lookup of an unknown value scans both collections again.
        /// </summary>
        public CommandOpcode GetRegisteredOpcode(ushort opcodeValue)
        {
            CommandOpcode cachedCommandOpcode;
            if (_cachedRegisteredOpcodes.TryGetValue(opcodeValue, out cachedCommandOpcode))
            {
                return cachedCommandOpcode;
            }

            foreach (
                var commandOpcode in _commandsWithCommandStatusResponse.Where(opcode => opcode.Value == opcodeValue))
            {
                _cachedRegisteredOpcodes[opcodeValue] = commandOpcode;
                return commandOpcode;
            }

            foreach (
                var commandOpcode in
                    _commandsWithCommandCompleteResponse.Keys.Where(opcode => opcode.Value == opcodeValue))
            {
                _cachedRegisteredOpcodes[opcodeValue] = commandOpcode;
                return commandOpcode;
            }

            // not cached
            var registeredOpcode = _commandsWithCommandCompleteResponse.Keys.FirstOrDefault(opcode => opcode.Value == opcodeValue);
            if (registeredOpcode != null)
            {
                _cachedRegisteredOpcodes[opcodeValue] = registeredOpcode;
            }

            return registeredOpcode;
        }

        /// <summary>
        /// Used when a command is sent. It passes true to GetRegisteredOpcodeText, so for the two
        /// air-link carrier opcodes the air-link text can also use the bytes after the air-link
        /// opcode.
        /// </summary>
        public string GetRegisteredOpcodeText_Send(ushort opcodeValue, byte[] fullBuffer, int index)
        {
            // The buffer is checked before the lookup, so a null buffer throws even for an unknown
            // opcode.
            if (fullBuffer == null)
            {
                throw new ArgumentNullException(nameof(fullBuffer));
            }

            var opcode = GetRegisteredOpcode(opcodeValue);
            if (opcode == null)
            {
                Logger.Error("Unknown opcode 0x{0:X}", opcodeValue);
                // Unknown values give the fixed text "UNKNOWN" rather than null, so callers can
                // put the result straight into log output.
                return "UNKNOWN";
            }

            return GetRegisteredOpcodeText(opcode, true, fullBuffer, index);
        }

        /// <summary>
        /// Same as the send variant except that it passes false, so the air-link text comes from
        /// the air-link opcode byte alone.
        /// </summary>
        public string GetRegisteredOpcodeText_Received(ushort opcodeValue, byte[] fullBuffer, int index)
        {
            if (fullBuffer == null)
            {
                throw new ArgumentNullException(nameof(fullBuffer));
            }

            var opcode = GetRegisteredOpcode(opcodeValue);
            if (opcode == null)
            {
                Logger.Error("Unknown opcode 0x{0:X}", opcodeValue);
                return "UNKNOWN";
            }

            return GetRegisteredOpcodeText(opcode, false, fullBuffer, index);
        }

        /// <summary>
        /// Adds an opcode whose reply arrives as a Command Complete. An opcode already in either
        /// registry is rejected, so built-in parsers cannot be replaced this way. With no parser
        /// supplied, the reply is read as a plain status response for this opcode.
        /// </summary>
        public void RegisterCustomHciCommand(CommandOpcode opcode, CreateFromDataHandler commandCompleteHandler)
        {
            if (opcode == null)
            {
                throw new ArgumentNullException(nameof(opcode));
            }

            if (_commandsWithCommandStatusResponse.Contains(opcode))
            {
                throw new InvalidDataException("Opcode already registered: " + opcode.Name);
            }

            if (_commandsWithCommandCompleteResponse.ContainsKey(opcode))
            {
                throw new InvalidDataException("Opcode already registered: " + opcode.Name);
            }

            if (commandCompleteHandler == null)
            {
                // The default parser captures the opcode parameter, so each registration builds a
                // response tagged with its own opcode.
                commandCompleteHandler = (d, i, p) => HciStatusResponse.CreateFromData(opcode, d, i, p);
            }

            // seed the cache
            _cachedRegisteredOpcodes[opcode.Value] = opcode;

            // The cache entry is written just before this, so a Command Complete carrying this
            // value resolves with a cache hit at once.
            _commandsWithCommandCompleteResponse[opcode] = commandCompleteHandler;
        }

        /// <summary>
        /// Opcodes in the status-only set cannot be removed and throw. Any key of the Command
        /// Complete dictionary can be removed, including the ones the constructor added. Returns
        /// false when the opcode was not in the dictionary.
        /// </summary>
        public bool RemoveCustomHciCommand(CommandOpcode opcode)
        {
            if (opcode == null)
            {
                throw new ArgumentNullException(nameof(opcode));
            }

            if (_commandsWithCommandStatusResponse.Contains(opcode))
            {
                throw new InvalidDataException("Cannot remove build-in command using Command Status event");
            }

            // The cache entry is removed first. Otherwise GetRegisteredOpcode would keep returning
            // the removed opcode, and a later Command Complete would throw in
            // GetCommandCompleteHandler.
            _cachedRegisteredOpcodes.Remove(opcode.Value);
            return _commandsWithCommandCompleteResponse.Remove(opcode);
        }

        /// <summary>
        /// True when the opcode is in either registry. The opcode cache is not consulted.
        /// </summary>
        public virtual bool IsHciCommandRegistered(CommandOpcode opcode)
        {
            if (opcode == null)
            {
                throw new ArgumentNullException(nameof(opcode));
            }

            return _commandsWithCommandCompleteResponse.ContainsKey(opcode) ||
                   _commandsWithCommandStatusResponse.Contains(opcode);
        }

        /// <summary>
        /// Command Status handling reads only the status, the credit count and the opcode. This
        /// stored value is the connection handle attached to LE Start Encryption status and error
        /// responses.
        /// </summary>
        public void SetLeStartEncryptionConnectionHandle(ConnectionHandle connectionHandle)
        {
            if (_lastLeStartEncryptionConnectionHandle != -1)
            {
                // A value other than -1 means an earlier handle was never cleared with
                // ResetLeStartEncryptionConnectionHandle. The new value still overwrites it.
                Logger.Warn("Setting LE Start Encryption Handle to {0} but it was already in use by {1}",
                    connectionHandle.Value, _lastLeStartEncryptionConnectionHandle);
            }

            _lastLeStartEncryptionConnectionHandle = connectionHandle.Value;
        }

        public void ResetLeStartEncryptionConnectionHandle()
        {
            // Clears the stored handle back to -1 so the next Set does not warn. Command Status
            // responses for LeStartEncryption read before the next Set carry -1.
            _lastLeStartEncryptionConnectionHandle = -1;
        }

        /// <summary>
        /// The flag is passed on every extended advertising report to
        /// ScanReportMerger.MergeLeExtendedAdvertisingReports.
        /// </summary>
        public void EnableScanMerging(bool enable)
        {
            _scanMergeEnabled = enable;
        }

        /// <summary>
        /// Raised for vendor assert events through InvokeUserHandlerAsync; a subscriber stops
        /// delivery to the later subscribers by setting Handled.
        /// </summary>
        public event AsyncEventHandler<VendorDataEventArgs> OnVendorEventReceived;
        /// <summary>
        /// Raised for CSS slot change vendor events. It is invoked directly, before the pending CSS
        /// slot command is signalled.
        /// </summary>
        public event AsyncEventHandler<CssSlotChangeEventArgs> OnCssSlotChange;

        // Some commands receive only a Command Status (without a following Command Complete) following the command.
        // Per this https://iboard.bglogic.com/design/component/kunena/do-commands-always-result-in-a-command-complete?Itemid=194 
        // there is only a Command Status if the Command could not be queued
        // we add only commands to this list for which we don't have a corresponding
        // Command Complete event
        private readonly HashSet<CommandOpcode> _commandsWithCommandStatusResponse = new HashSet<CommandOpcode>
        {
            CommandOpcode.LeConnectionUpdate,
            CommandOpcode.Disconnect,
            CommandOpcode.LeStartEncryption,
            CommandOpcode.ReadRemoteVersionInfo,
            CommandOpcode.LeReadRemoteUsedFeatures,
            CommandOpcode.LeSetPhy,
            CommandOpcode.LeExtendedCreateConnection
        };

        /// <summary>
        /// Maps each opcode that finishes with a Command Complete to the parser for its return
        /// parameters. GetRegisteredOpcode, the custom-command methods and
        /// ProcessEvent_CommandCompleteAsync all use it.
        /// </summary>
        private readonly IDictionary<CommandOpcode, CreateFromDataHandler> _commandsWithCommandCompleteResponse;

        /// <summary>
        /// Each of these opcodes gets a parser that reads only the status, built in
        /// GetCommandCompleteEventHandlers with the opcode captured.
        /// </summary>
        private readonly CommandOpcode[] _commandsWithCommandCompleteWithNoCustomDataResponse =
        {
            CommandOpcode.SetEventMask,
            CommandOpcode.LeSetEventMask,
            CommandOpcode.LeClearWhiteList,
            CommandOpcode.LeAddDeviceToWhiteList,
            CommandOpcode.LeRemoveDeviceFromWhiteList,
            CommandOpcode.LeSetRandomAddress,
            CommandOpcode.LeSetHostChannelClassification,
            CommandOpcode.LeWriteDefaultDataLength,
            CommandOpcode.LeAddDeviceToResolvingList,
            CommandOpcode.LeClearResolvingList,
            CommandOpcode.LeRemoveDeviceFromResolvingList,
            CommandOpcode.LeSetPrivacyMode,
            CommandOpcode.LeSetAddressResolutionEnable,
            CommandOpcode.LeTransmitterTest,
            CommandOpcode.LeReceiverTest,
            CommandOpcode.GnrSetSchedulingRate,
            CommandOpcode.GnrSetTxPowerLevelCommand,
            CommandOpcode.GnrSetScanEnable,
            CommandOpcode.LeSetDefaultPhy,
            CommandOpcode.LeSetExtendedScanParameters,
            CommandOpcode.LeSetExtendedScanEnable,
            CommandOpcode.LeCreateConnectionCancel,
            CommandOpcode.LeRemoteConnectionParamtereRequestReply,
            CommandOpcode.LeRemoteConnectionParamtereRequestNegativeReply
        };

        /// <summary>
        /// Maps standard event codes to handlers. LeMetaEvent is deliberately absent, because those
        /// events go through _hciLeSubEventHandlers.
        /// </summary>
        private readonly IDictionary<HciEvent, HCIEventHandlerAsync> _hciEventHandlers;
        /// <summary>
        /// Value-to-opcode cache filled by GetRegisteredOpcode and RegisterCustomHciCommand, and
        /// cleared per entry by RemoveCustomHciCommand.
        /// </summary>
        private readonly IDictionary<ushort, CommandOpcode> _cachedRegisteredOpcodes;

        /// <summary>
        /// Holds a ConnectionHandle value, or -1 when no handle is recorded.
        /// </summary>
        private int _lastLeStartEncryptionConnectionHandle;
        private bool _scanMergeEnabled;
        /// <summary>
        /// Maps LE meta sub-event codes to handlers, which all receive index 1.
        /// </summary>
        private readonly IDictionary<HciLeMetaEvent, HCIEventHandlerAsync> _hciLeSubEventHandlers;

        /// <summary>
        /// Returns the opcode name. For GnrPicCommand and GnrProximityCommand, the byte at index is
        /// an air-link opcode, and its text is appended after " - ". When no bytes remain at index,
        /// only the opcode name is returned. Example: a buffer of length 5 with index 5 leaves 0
        /// bytes, so only the name comes back.
        /// </summary>
        private static string GetRegisteredOpcodeText(CommandOpcode opcode, bool sendCommand, byte[] bufferAfterHciOpcode,
            int index)
        {
            var opcodeText = opcode.ToString(CultureInfo.InvariantCulture);
            if (opcode == CommandOpcode.GnrPicCommand || opcode == CommandOpcode.GnrProximityCommand)
            {
                if ((bufferAfterHciOpcode.Length - index) > 0)
                {
                    var airLinkOpcode = bufferAfterHciOpcode[index];
                    var opcodeTextForAirLinkOpcode = sendCommand
                        ? AirLinkOpcodeMap.GetOpcodeTextSend(airLinkOpcode, bufferAfterHciOpcode, index + 1)
                        : AirLinkOpcodeMap.GetOpcodeTextReceived(airLinkOpcode);

                    return opcodeText + " - " + opcodeTextForAirLinkOpcode;
                }
            }

            return opcodeText;
        }

        /// <summary>
        /// Called after a successful Reset or ExtReset, so the command manager's credit count
        /// starts fresh.
        /// </summary>
        private void ResetFreeCommandBuffers()
        {
            _commandManager.ResetFreeCommandBuffers();
        }

        /// <summary>
        /// 0x00 maps to Off; 0x01 and 0x02 both map to On. Any other value is logged as an error
        /// and treated as Off rather than throwing.
        /// </summary>
        private static EncryptionStatus DecodeEncryptionStatus(byte encryptionEnabled)
        {
            switch (encryptionEnabled)
            {
                case 0x00:
                    return EncryptionStatus.Off;
                case 0x01:
                case 0x02:
                    return EncryptionStatus.On;
                default:
                    {
                        Logger.Error("Unknown Encryption Enabled received: {0}", encryptionEnabled);
                        return EncryptionStatus.Off;
                    }
            }
        }

        /// <summary>
        /// Calls each subscriber in turn with one shared args object, so any subscriber can set
        /// Handled for the rest. The invocation list is copied to a List first. The args are only
        /// created when there is at least one subscriber. Example: with three subscribers where the
        /// second sets Handled, the third is never called and true is returned. If none sets
        /// Handled, the result is false.
        /// </summary>
        private async Task<bool> InvokeUserHandlerAsync<T>(
            AsyncEventHandler<T> eventHandler,
            string eventName,
            Func<T> createArgsFunc,
            CancellationToken cancellationToken)
            where T : HandledBaseEventArgs
        {
            if (eventHandler != null) // any event subscribers?
            {
                var subscribedHandlers = eventHandler.GetInvocationList().Cast<AsyncEventHandler<T>>().ToList();
                if (subscribedHandlers.Count > 0)
                {
                    // The factory runs once, so every subscriber sees, and can change, the same
                    // instance.
                    var args = createArgsFunc();

                    foreach (var evtHandler in subscribedHandlers) // iterate subscribers and exit when event handled
                    {
                        try
                        {
                            await evtHandler(this, args, cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception, "Exception in {0} handler ({1})", eventName, exception.Message);

                            // an exception in one subscriber should not prevent a possible following subscriber from seeing this event => no exit
                        }

                        // Handled is checked after a subscriber throws as well, so a subscriber
                        // that sets Handled and then fails still ends delivery.
                        if (args.Handled)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Throws HciException when the opcode has no Command Complete parser. GetRegisteredOpcode
        /// also resolves opcodes from the status-only set, so a Command Complete for an opcode
        /// found only there, such as Disconnect, reaches this throw.
        /// </summary>
        private CreateFromDataHandler GetCommandCompleteHandler(CommandOpcode opcode)
        {
            CreateFromDataHandler handler;

            if (!_commandsWithCommandCompleteResponse.TryGetValue(opcode, out handler))
            {
                throw new HciException("Unknown command Opcode: {0}", opcode);
            }

            return handler;
        }

        /// <summary>
        /// Runs a parser and turns any exception into a CommandErrorResponse tagged with the
        /// opcode. The waiting command therefore still gets a response instead of the exception
        /// leaving the event path.
        /// </summary>
        private static CommandResponseBase SafeCreateFromData(CommandOpcode opcode,
            CreateFromDataHandler createFromData, byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            try
            {
                return createFromData(data, index, packetInfo);
            }
            catch (Exception exception)
            {
                // The whole data array is dumped as space-separated two-digit hex, including the
                // bytes before index. Example: bytes 0x0E and 0x01 become "0E 01".
                var bufferString = string.Join(" ", Array.ConvertAll(data, a => a.ToString("X2")));
                return new CommandErrorResponse(opcode,
                    string.Format(
                        "Error unpacking response for command {0}. Response (without header): [{1}]",
                        opcode, bufferString),
                    exception);
            }
        }

        /// <summary>
        /// Same as the overload above but tags errors with CommandOpcode.NOP. It is used where no
        /// command opcode applies, such as DisconnectionComplete.
        /// </summary>
        private static CommandResponseBase SafeCreateFromData(CreateFromDataHandler createFromData,
            byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            try
            {
                return createFromData(data, index, packetInfo);
            }
            catch (Exception exception)
            {
                var bufferString = string.Join(" ", Array.ConvertAll(data, a => a.ToString("X2")));
                return new CommandErrorResponse(CommandOpcode.NOP,
                    "Error unpacking response. Response (without header): [" + bufferString + "]",
                    exception);
            }
        }

        /// <summary>
        /// Parses the Reset status. The command buffers are reset only on success, so a failed
        /// Reset leaves the current credit count as it is.
        /// </summary>
        private CommandResponseBase CreateHandleResetResponse(byte[] data, int index, IncomingPacketInfo packetInfo)
        {
            var response = HciStatusResponse.CreateFromData(CommandOpcode.Reset, data, index, packetInfo);
            if (response.IsSuccess)
            {
                ResetFreeCommandBuffers();
            }

            return response;
        }

        /// <summary>
        /// Same as the Reset handler but for ExtReset.
        /// </summary>
        private CommandResponseBase CreateHandleExtResetResponse(byte[] data, int index,
            IncomingPacketInfo packetInfo)
        {
            var response = HciStatusResponse.CreateFromData(CommandOpcode.ExtReset, data, index, packetInfo);
            if (response.IsSuccess)
            {
                ResetFreeCommandBuffers();
            }

            return response;
        }

        /// <summary>
        /// Parses the LE buffer size reply and passes the data packet length and count on to the
        /// communication manager.
        /// </summary>
        private CommandResponseBase CreateHandleLeReadBufferSizeResponse(byte[] data, int index,
            IncomingPacketInfo packetInfo)
        {
            var response = SafeCreateFromData(CommandOpcode.LeReadBufferSize, LeReadBufferSizeResponse.CreateFromData,
                data, index, packetInfo);
            // When parsing failed, the response is a CommandErrorResponse, this cast gives null,
            // and the buffer size is left untouched. The error response is still returned for the
            // waiting command.
            var bufferSizeResponse = response as LeReadBufferSizeResponse;
            if (bufferSizeResponse != null)
            {
                // A data packet length of 0 leaves the communication manager's buffer size
                // unchanged.
                if (bufferSizeResponse.LeDataPacketLength != 0)
                {
                    _communicationManager.SetDataBufferSize(bufferSizeResponse.LeDataPacketLength,
                        bufferSizeResponse.TotalNumLeDataPackets);
                }
            }
            return response;
        }

        /// <summary>
        /// Callback given to EventDataParser. Malformed event data is only logged as a warning and
        /// does not stop processing.
        /// </summary>
        private static void ReportMalformedEventData(string errorMessage)
        {
            Logger.Warn(errorMessage);
        }

        #region Private methods

        #region Constructor-Methods

        /// <summary>
        /// Handlers for standard HCI events. A code missing from this table makes
        /// ProcessHCIEventAsync log a warning and drop the event.
        /// </summary>
        private Dictionary<HciEvent, HCIEventHandlerAsync> GetHciEventHandlers()
        {
            return new Dictionary<HciEvent, HCIEventHandlerAsync>
            {
                {HciEvent.CommandStatus, ProcessEvent_CommandStatusAsync},
                {HciEvent.CommandComplete, ProcessEvent_CommandCompleteAsync},
                {HciEvent.DisconnectionComplete, ProcessEvent_DisconnectionCompleteAsync},
                {HciEvent.NumberOfCompletedPackets, ProcessEvent_NumberOfCompletedPacketsAsync},
                {HciEvent.ReadRemoteVersionInfoComplete, ProcessEvent_ReadRemoteVersionInfoCompleteAsync},
                {HciEvent.HardwareError, ProcessEvent_HardwareErrorAsync},
                {HciEvent.DataBufferOverflow, ProcessEvent_DataBufferOverflowAsync},
                {HciEvent.VendorSpecific, ProcessEvent_VendorEventAsync},
                {HciEvent.EncryptionChange, ProcessEvent_EncryptionChangeAsync},
                {HciEvent.EncryptionKeyRefreshComplete, ProcessEvent_EncryptionKeyRefreshCompleteAsync},
                {HciEvent.AuthenticatedPayloadTimeoutExpired, ProcessEvent_AuthenticatedPayloadTimeoutExpiredEventAsync}
            };
        }

        /// <summary>
        /// Handlers for LE meta sub-events. A sub-event missing from this table makes
        /// ProcessHCILeMetaEventAsync log a warning and drop it.
        /// </summary>
        private Dictionary<HciLeMetaEvent, HCIEventHandlerAsync> GetHciLeMetaEventHandlers()
        {
            return new Dictionary<HciLeMetaEvent, HCIEventHandlerAsync>
            {
                {HciLeMetaEvent.EnhancedConnectionComplete, ProcessSubEvent_LeMetaEnhancedConnectionCompleteAsync},
                {HciLeMetaEvent.DataLengthChange, ProcessSubEvent_LeMetaDataLengthChangeAsync},
                {HciLeMetaEvent.ConnectionUpdateComplete, ProcessSubEvent_LeMetaConnectionUpdateCompleteAsync},
                {HciLeMetaEvent.ReadRemoteUsedFeaturesComplete, ProcessSubEvent_LeMetaReadRemoteUsedFeaturesCompleteAsync},
                {HciLeMetaEvent.PhyUpdateComplete, ProcessSubEvent_LeMetaPhyUpdateCompleteAsync},
                {HciLeMetaEvent.ExtendedAdvertisingReport, ProcessSubEvent_LeMetaExtendedAdvertisingReportAsync},
                {HciLeMetaEvent.ScanTimeout, ProcessSubEvent_LeMetaScanTimeoutAsync},
                {HciLeMetaEvent.RemoteConnectionParameterRequest, ProcessSubEvent_LeMetaRemoteConnectionParameterRequest}
            };
        }

        /// <summary>
        /// Builds the built-in Command Complete parsers. The explicit entries go in first, and then
        /// each status-only opcode from the no-custom-data array is added by indexer assignment. An
        /// opcode in both places would therefore end up with the status-only parser.
        /// </summary>
        private Dictionary<CommandOpcode, CreateFromDataHandler> GetCommandCompleteEventHandlers()
        {
            var handlers = new Dictionary<CommandOpcode, CreateFromDataHandler>
            {
                {CommandOpcode.Reset, CreateHandleResetResponse},
                {CommandOpcode.ExtReset, CreateHandleExtResetResponse},
                {CommandOpcode.LeReadBufferSize, CreateHandleLeReadBufferSizeResponse},
                {CommandOpcode.NOP, (d, i, p) => HciStatusResponse.CreateSuccessResponse(CommandOpcode.NOP)},
                {CommandOpcode.LeReadRemoteUsedFeatures, LeReadRemoteUserFeaturesResponse.CreateFromData},
                {CommandOpcode.ReadLocalVersionInfo, ReadLocalVersionInfoResponse.CreateFromData},
                {CommandOpcode.ReadBufferSize, ReadBufferSizeResponse.CreateFromData},
                {CommandOpcode.ReadTransmitPowerLevel, ReadTransmitPowerLevelResponse.CreateFromData},
                {CommandOpcode.ReadRSSI, ReadRSSIResponse.CreateFromData},
                {CommandOpcode.ReadBluetoothControllerAddress, ReadBDAddrResponse.CreateFromData},
                {CommandOpcode.LeReadWhiteListSize, LeReadWhiteListSizeResponse.CreateFromData},
                {CommandOpcode.LeReadResolvingListSize, LeReadResolvingListSizeResponse.CreateFromData},
                {CommandOpcode.LeReadLocalSupportedFeatures, LeReadLocalSupportedFeaturesResponse.CreateFromData},
                {CommandOpcode.ReadLocalSupportedFeatures, ReadLocalSupportedFeaturesResponse.CreateFromData},
                {CommandOpcode.LeReadSupportedStates, LeReadSupportedStatesResponse.CreateFromData},
                {CommandOpcode.ReadLocalSupportedCommands, ReadLocalSupportedCommandsResponse.CreateFromData},
                {CommandOpcode.LeReadChannelMap, LeReadChannelMapResponse.CreateFromData},
                {CommandOpcode.LeSetDataLength, LeSetDataLengthResponse.CreateFromData},
                {CommandOpcode.VendorLeSetDataLengthCommand, LeSetDataLengthResponse.CreateFromData},
                {CommandOpcode.LeReadDefaultDataLength, LeReadDefaultDataLengthResponse.CreateFromData},
                {CommandOpcode.ReadRemoteVersionInfo, ReadRemoteVersionInfoResponse.CreateFromData},
                {CommandOpcode.LeSetPhy, LeSetPhyResponse.CreateFromData},
                {CommandOpcode.LeReadPhy, LeReadPhyResponse.CreateFromData},
                {CommandOpcode.LeReadPeerResolvableAddress, LeReadPeerResolvableAddressResponse.CreateFromData},
                {CommandOpcode.LeReadLocalResolvableAddress, LeReadLocalResolvableAddressResponse.CreateFromData}
            };

            // dump all commands to which the response contains no relevant data
            foreach (var opcode in _commandsWithCommandCompleteWithNoCustomDataResponse)
            {
                // Each lambda captures its own local copy, so each one passes its own opcode to
                // HciStatusResponse.CreateFromData.
                var opcodeCopy = opcode;
                handlers[opcodeCopy] =
                    (d, i, p) => HciStatusResponse.CreateFromData(opcodeCopy, d, i, p);
            }

            return handlers;
        }

        #endregion Constructor-Methods

        #region IDisposable Handling

        /// <summary>
        /// Drops the vendor event subscribers and empties the three handler tables. After that,
        /// events are logged as unknown and dropped, and Command Complete parsing throws for every
        /// opcode. The status-only set and the opcode cache are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnVendorEventReceived = null;

                // ReSharper disable once UseNullPropagation
                if (_hciEventHandlers != null)
                {
                    _hciEventHandlers.Clear();
                }

                // ReSharper disable once UseNullPropagation
                if (_commandsWithCommandCompleteResponse != null)
                {
                    _commandsWithCommandCompleteResponse.Clear();
                }

                if (_hciLeSubEventHandlers != null)
                {
                    _hciLeSubEventHandlers.Clear();
                }
            }
        }

        /// <summary>
        /// Runs the managed cleanup; there is no unmanaged state here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // no finalizer in this type. See http://msdn.microsoft.com/en-us/library/ms244737.aspx?ppud=4
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Handling

        #endregion Private methods

        #region IEventManager

        /// <summary>
        /// Entry point for standard HCI events. eventData holds the event parameters without the
        /// event code, so the handler is called with index 0. Null data or null packet info throws
        /// before anything is logged.
        /// </summary>
        public async Task ProcessHCIEventAsync(HciEvent eventCode, byte[] eventData, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (eventData == null)
            {
                throw new ArgumentNullException(nameof(eventData));
            }

            if (packetInfo == null)
            {
                throw new ArgumentNullException(nameof(packetInfo));
            }

            if (Logger.IsDebugEnabled)
            {
                // Do not log device adv, eattr or service changed indications if the debug message logging is activated
                if ((eventCode != HciEvent.VendorSpecific) && eventCode != HciEvent.NumberOfCompletedPackets)
                {
                    Logger.Debug("ProcessEvent_HCIEvent received ({0}): (0x{1:X}), Length: {2}", packetInfo, eventCode,
                        eventData.Length);
                }
            }

            // LE meta events must come through ProcessHCILeMetaEventAsync, which passes the
            // sub-event code separately.
            if (eventCode == HciEvent.LeMetaEvent)
            {
                HciExceptionHelpers.LogThrowHciInvalidOperationException(Logger, "ProcessHCIEvent",
                    "ProcessHCIEvent received an LeMetaEvent but that should NEVER happen!");
            }

            HCIEventHandlerAsync handler = GetHciEventHandler(eventCode); // define pointer to needed function
            if (handler == null)
            {
                Logger.Warn("Unknown event of type {0} (0x{1:X}) received. Data: {2}. Ignored!",
                    eventCode, (byte)eventCode, LoggingHelpers.DebugBufferToString(eventData));
                return;
            }

            // The handler is awaited, so events handed to this method finish one at a time, as
            // long as the caller awaits each call.
            await handler(eventData, 0, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Entry point for LE meta events. The handler gets index 1, so every sub-event parser
        /// skips the first byte of eventData.
        /// </summary>
        public async Task ProcessHCILeMetaEventAsync(HciLeMetaEvent subEventCode, byte[] eventData, IncomingPacketInfo packetInfo,
            CancellationToken cancellationToken)
        {
            if (eventData == null)
            {
                throw new ArgumentNullException(nameof(eventData));
            }

            if (packetInfo == null)
            {
                throw new ArgumentNullException(nameof(packetInfo));
            }

            if (Logger.IsDebugEnabled)
            {
                // Extended advertising reports are left out of this debug line; their handler logs
                // its own payload.
                if (subEventCode != HciLeMetaEvent.ExtendedAdvertisingReport)
                {
                    Logger.Debug("ProcessEvent_HCILeMetaEvent received ({0}): (0x{1:X}), Length: {2}", packetInfo,
                        subEventCode, eventData.Length);
                }
            }

            HCIEventHandlerAsync handler =
                GetHciLeMetaEventHandler(subEventCode); // define pointer to needed function
            if (handler == null)
            {
                Logger.Warn("Unknown LE Meta Event of type {0} (0x{1:X}) received. Ignored!",
                    subEventCode, (byte)subEventCode);
                return;
            }

            await handler(eventData, 1, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Layout from index: status (1 byte), command credit count (1 byte), opcode (2 bytes).
        /// Example on a little-endian host: 0x00 0x01 0x0D 0x20 gives Success, 1 credit and opcode
        /// value 0x200D. The credit count is applied before the opcode is checked, so even an
        /// unknown opcode updates the command manager.
        /// </summary>
        protected virtual Task ProcessEvent_CommandStatusAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var status = (HciErrorCode) data[index];
            _commandManager.SetCommandBuffers(data[index + 1]);

            var opcodeValue = BitConverter.ToUInt16(data, index + 2);
            var opcode = GetRegisteredOpcode(opcodeValue);
            if (opcode == null)
            {
                Logger.Error("CommandStatus event received for unknown opcode: {0:X}", opcodeValue);
                return Task.CompletedTask;
            }

            if (Logger.IsDebugEnabled)
            {
                // For the air-link carrier opcodes, the text is taken from the bytes after the
                // two-byte opcode.
                var opcodeText = GetRegisteredOpcodeText(opcode, false, data,
                    index + 4);
                Logger.Debug("ProcessEvent_CommandStatus: {0} {1}  ({2}), Status: {3} ({4})",
                    opcodeText, LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo,
                    HciErrorCodeMapper.MapErrorCodeToString(status), status);
            }

            // A failed status ends the command for any known opcode, not only for those in the
            // status-only set. The waiting command gets a CommandStatusErrorResponse, and
            // LeStartEncryption also gets the stored connection handle.
            if (status != HciErrorCode.Success)
            {
                var statusWithText = string.Format("{0} - {1}",
                    status, HciErrorCodeMapper.MapErrorCodeToString(status));
                // Transaction collisions are not logged as warnings, but are still signalled as
                // errors to the waiting command.
                if (status != HciErrorCode.LmpErrorTransactionCollision)
                {
                    Logger.Warn("Received ERROR Command-Status for Command '{0}' : {1}", opcode, statusWithText);
                }

                _commandManager.FindAndSignalPendingCommand(opcode, opcode == CommandOpcode.LeStartEncryption
                    ? new CommandStatusErrorResponse(opcode, (byte) status, _lastLeStartEncryptionConnectionHandle)
                    : new CommandStatusErrorResponse(opcode, (byte) status));

                return Task.CompletedTask;
            }

            // On success, only status-only opcodes are signalled here. Every other opcode keeps
            // waiting for its Command Complete or for its own completion event.
            if (_commandsWithCommandStatusResponse.Contains(opcode))
            {
                Logger.Debug("Received Command-Status for Command '{0}' : {1}  ({2})", opcode, status, packetInfo);
                _commandManager.FindAndSignalPendingCommand(opcode, opcode == CommandOpcode.LeStartEncryption
                    ? new CommandStatusResponse(opcode, (byte) status, _lastLeStartEncryptionConnectionHandle)
                    : new CommandStatusResponse(opcode, status));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Layout from index: credit count (1 byte), opcode (2 bytes), then the return parameters.
        /// Example: with index 0, the credits are at 0, the opcode at 1–2, and the parser starts at
        /// 3.
        /// </summary>
        protected virtual Task ProcessEvent_CommandCompleteAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            _commandManager.SetCommandBuffers(data[index]);

            var opcodeValue = BitConverter.ToUInt16(data, index + 1);
            var commandOpcode = GetRegisteredOpcode(opcodeValue);
            if (commandOpcode == null)
            {
                Logger.Error("CommandComplete event received for unknown opcode: {0:X}", opcodeValue);
                return Task.CompletedTask;
            }

            // From here on, index points at the return parameters, which is where every Command
            // Complete parser expects to start.
            index = index + 3;

            if (Logger.IsDebugEnabled)
            {
                var opcodeText = GetRegisteredOpcodeText(commandOpcode, false, data,
                    index + 3);
                Logger.Debug("ProcessEvent_CommandComplete: {0} {1}  ({2})",
                    opcodeText, LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            // Throws for opcodes found only in the status-only set; see GetCommandCompleteHandler.
            var commandCompleteHandler = GetCommandCompleteHandler(commandOpcode);
            var commandResponse = SafeCreateFromData(commandOpcode, commandCompleteHandler, data,
                index, packetInfo);

            // The waiting command is signalled whether parsing succeeded or produced a
            // CommandErrorResponse.
            _commandManager.FindAndSignalPendingCommand(commandOpcode, commandResponse);

            return Task.CompletedTask;
        }

        // According to https://iboard.bglogic.com/design/component/kunena/do-commands-always-result-in-a-command-complete?Itemid=194
        // the type of event depends on the progress of the different subtasks of a command.
        // if e.g. an HCI_Disconnect (command) is sent to a peripheral, the host will receive an HCI_Command_Status (event)
        // and eventually - after the peripheral has successfully disconnected - an Disconnection_Complete (event).
        // causing the peripheral to disconnect results in the following event from the peripheral: Disconnection Complete event: 0x05 0x01 0xA0 0x16
        protected virtual HCIEventHandlerAsync GetHciEventHandler(HciEvent hciEvent)
        {
            HCIEventHandlerAsync handler;

            if (!_hciEventHandlers.TryGetValue(hciEvent, out handler))
            {
                return null;
            }

            return handler;
        }

        /// <summary>
        /// Virtual so a subclass can add or replace LE meta handlers; returning null makes the
        /// caller log and drop the sub-event.
        /// </summary>
        protected virtual HCIEventHandlerAsync GetHciLeMetaEventHandler(HciLeMetaEvent hciLeMetaEvent)
        {
            HCIEventHandlerAsync handler;

            if (!_hciLeSubEventHandlers.TryGetValue(hciLeMetaEvent, out handler))
            {
                return null;
            }

            return handler;
        }

        /// <summary>
        /// Parses the disconnection data and forwards the handle and reason. No pending command is
        /// signalled here.
        /// </summary>
        protected virtual async Task ProcessEvent_DisconnectionCompleteAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            var response = SafeCreateFromData(
               DisconnectionResponse.CreateFromData, data, index, packetInfo) as DisconnectionResponse;
            // A parse failure yields a CommandErrorResponse, the cast gives null, and the event is
            // dropped without being forwarded.
            if (response != null)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(
                       "ProcessEvent_DisconnectionComplete: Disconnection event received. Connection Handle: {0}, Reason: {1}   ({2})",
                       response.ConnectionHandle, response.ReasonText, packetInfo);
                    Logger.Debug(
                       "DisconnectionComplete Event:\r\n\tConnectionHandle : {0}\r\n\tReason           : {1}",
                       response.ConnectionHandle,
                       response.ReasonText);
                }

                // The raw reason byte is passed on as an HciErrorCode.
                await _hciEventSender.OnDisconnectReceivedAsync(response.ConnectionHandle, (HciErrorCode)response.Reason, packetInfo, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The payload is ignored; only the packet info goes to the event sender.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaScanTimeoutAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            Logger.Error("Scan Timeout Event received. ({0})", packetInfo);
            await _hciEventSender.OnScanTimeoutReceivedAsync(packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// CreateFromData is called directly rather than through SafeCreateFromData, so a parse
        /// exception reaches the caller of ProcessHCILeMetaEventAsync.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaRemoteConnectionParameterRequest(
            byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            Logger.Error("Remote Connection Parameter Request Event received. ({0})", packetInfo);
            var eventArgs =
                RemoteConnectionParameterRequestEventArgs.CreateFromData(data, index, packetInfo);
            await _hciEventSender.OnRemoteConnectionParameterRequestAsync(eventArgs, cancellationToken);
        }

        /// <summary>
        /// Completes an LE Connection Update, whether a local command started it or not. On
        /// success, the stored connection parameters are updated first and listeners are notified
        /// next; only after that is the waiting LeConnectionUpdate command signalled, so it
        /// finishes after both.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaConnectionUpdateCompleteAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaConnectionUpdateComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            var response = SafeCreateFromData(CommandOpcode.LeConnectionUpdate,
                LeConnectionUpdateResponse.CreateFromData, data, index, packetInfo);
            var connectionUpdateData = response as LeConnectionUpdateResponse;
            // A parse failure is signalled to the waiting command as
            // UnacceptableConnectionParameters, so the command does not wait forever.
            if (connectionUpdateData == null)
            {
                Logger.Error("Error converting Response Data into the expected LeConnectionUpdateResponse type");
                _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeConnectionUpdate,
                    LeConnectionUpdateResponse.CreateErrorResponse(HciErrorCode.UnacceptableConnectionParameters));
                return;
            }

            Logger.Debug("ProcessSubEvent_LeMetaConnectionUpdateComplete: ConnectionUpdate event received. Connection Handle: {0}", connectionUpdateData.ConnectionHandle);
            var connection = _connectionList.TryGetConnection(connectionUpdateData.ConnectionHandle);
            // A handle missing from the connection list is signalled as
            // UnknownConnectionIdentifier, and the event is not forwarded.
            if (connection == null)
            {
                Logger.Error("Unknown Connection Handle: {0}", connectionUpdateData.ConnectionHandle);
                _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeConnectionUpdate,
                    LeConnectionUpdateResponse.CreateErrorResponse(HciErrorCode.UnknownConnectionIdentifier));
                return;
            }

            connection.Parameters.ConnectionInterval = connectionUpdateData.ConnectionInterval;
            connection.Parameters.ConnectionLatency = connectionUpdateData.ConnectionLatency;
            connection.Parameters.SupervisionTimeout = connectionUpdateData.SupervisionTimeout;

            await _hciEventSender.OnConnectionUpdateReceivedAsync(
                connectionUpdateData.ConnectionHandle,
                connectionUpdateData.ConnectionInterval, connectionUpdateData.ConnectionLatency,
                connectionUpdateData.SupervisionTimeout,
                packetInfo, cancellationToken).ConfigureAwait(false);

            _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeConnectionUpdate, connectionUpdateData);
        }

        /// <summary>
        /// Handles PHY Update Complete the same way as connection update: parse, check the handle,
        /// notify listeners, then signal the waiting LeSetPhy command.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaPhyUpdateCompleteAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaPhyUpdateComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            var response = SafeCreateFromData(CommandOpcode.LeSetPhy, LeSetPhyResponse.CreateFromData, data,
                index, packetInfo);
            var setPhyData = response as LeSetPhyResponse;
            if (setPhyData == null)
            {
                Logger.Error("Error converting Response Data into the expected LeSetPhyResponse type");
                _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeSetPhy,
                    LeSetPhyResponse.CreateErrorResponse(HciErrorCode.UnacceptableConnectionParameters));
                return;
            }

            Logger.Debug("ProcessSubEvent_LeMetaPhyUpdateComplete: PhyUpdate event received. Connection Handle: {0}",
                setPhyData.ConnectionHandle);
            if (_connectionList.TryGetConnection(setPhyData.ConnectionHandle) == null)
            {
                Logger.Error("Unknown Connection Handle: {0}", setPhyData.ConnectionHandle);
                _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeSetPhy,
                    LeSetPhyResponse.CreateErrorResponse(HciErrorCode.UnknownConnectionIdentifier));
                return;
            }

            // The fields are read again from the raw bytes: status at index, handle at
            // index+1..+2, TX PHY at +3, RX PHY at +4. There is no explicit length check before
            // these reads.
            int status = data[index];
            var connectionHandle = ConnectionHandle.UnsafeCreate(data, index + 1);
            int txPhy = data[index + 3];
            int rxPhy = data[index + 4];

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(string.Format("Phy Update Complete Event received: status: {0}, txPhy: {1}, rxPhy: {2}",
                    status, txPhy, rxPhy));
            }

            await _hciEventSender.OnLePhyUpdateCompleteEventReceivedAsync(status, connectionHandle, txPhy, rxPhy, packetInfo, cancellationToken).ConfigureAwait(false);
            _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeSetPhy, setPhyData);
        }

        /// <summary>
        /// Layout from index: entry count (1 byte), then 4 bytes per entry holding a handle (2
        /// bytes) and a freed-packet count (2 bytes). Example: a count of 2 reads bytes index+1 to
        /// index+8. Each count is added to the communication manager's data buffers for that
        /// handle.
        /// </summary>
        protected virtual Task ProcessEvent_NumberOfCompletedPacketsAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var numberOfHandles = data[index];
            Logger.Debug("HCI NumberOfCompletedPackets event received. Number of handle/freed buffers entries: {0}",
                numberOfHandles);
            index++;
            for (var i = 0; i < numberOfHandles; i++)
            {
                // CreateCanBeZero accepts a handle value of 0 here.
                var connectionHandle = ConnectionHandle.CreateCanBeZero(BitConverter.ToUInt16(data, index));
                var completedPackets = BitConverter.ToUInt16(data, index + 2);
                index += 4;

                _communicationManager.AddDataBuffers(connectionHandle, completedPackets);

                Logger.Debug(
                            "HCI NumberOfCompletedPackets: Adding free {0} buffers for Connection Handle {1}",
                            completedPackets, connectionHandle);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The single byte at index is the controller's error code; it is logged and forwarded
        /// without further checks.
        /// </summary>
        protected virtual async Task ProcessEvent_HardwareErrorAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var errorCode = data[index];
            Logger.Error("Hardware Error Event received. Error-Code: {0}  ({1})", errorCode, packetInfo);
            await _hciEventSender.OnHardwareErrorEventReceivedAsync(errorCode, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The byte at index is cast to LinkType without validation and forwarded.
        /// </summary>
        protected virtual async Task ProcessEvent_DataBufferOverflowAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var linkType = (LinkType)data[index];
            Logger.Error("Data Buffer Overflow Event received. Link-Type: {0}  ({1})", linkType, packetInfo);

            await _hciEventSender.OnDataBufferOverflowEventReceivedAsync(linkType, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps every byte from index in VendorDataEventArgs, whose Id selects the branch. Vendor
        /// IDs other than assert and CSS slot change are only logged at debug level.
        /// </summary>
        protected virtual async Task ProcessEvent_VendorEventAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcssEvent_Vendor-Event: {0} ... ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index).Take(2)), packetInfo);
            }

            var vendorDataEventArgs = new VendorDataEventArgs(data.Skip(index).ToArray(), packetInfo);
            switch (vendorDataEventArgs.Id)
            {
                case VendorEventId.AssertEvent:
                    {
                        // Assert events go to the OnVendorEventReceived subscribers; if none sets
                        // Handled, only a debug line is written.
                        var assertHandled = await InvokeUserHandlerAsync(OnVendorEventReceived,
                            nameof(OnVendorEventReceived), () => vendorDataEventArgs, cancellationToken).ConfigureAwait(false);

                        if (!assertHandled)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("Unknown Vendor Event data received ({0} ...)",
                                    LoggingHelpers.DebugBufferToString(data.SubArray(index, 3)));
                            }
                        }
                    }
                    break;
                case VendorEventId.CssSlotChangedEvent:
                    {
                        // CssSlotChangeEventArgs is built from the vendor payload and is
                        // independent of the response created below.
                        var eventArgs = new CssSlotChangeEventArgs(vendorDataEventArgs.Data);
                        var cssSlotChangeHandler = OnCssSlotChange;
                        if (cssSlotChangeHandler != null)
                        {
                            // The subscriber is called directly rather than through
                            // InvokeUserHandlerAsync, so an exception it throws skips signalling
                            // the pending command.
                            await cssSlotChangeHandler(this, eventArgs, cancellationToken).ConfigureAwait(false);
                        }

                        // The vendor payload is parsed from offset 0 and completes the pending
                        // VendorCssSetConnSlotCommand.
                        var commandComplete =
                          CssSlotChangeResponse.CreateFromData(vendorDataEventArgs.Data, 0, packetInfo);
                        _commandManager.FindAndSignalPendingCommand(CommandOpcode.VendorCssSetConnSlotCommand,
                          commandComplete);
                    }
                    break;
                default:
                    Logger.Debug("Unknown Vendor Event data received ({0} ...)",
                        LoggingHelpers.DebugBufferToString(data.SubArray(index, 3)));
                    break;
            }
        }

        /// <summary>
        /// Parses the enhanced connection complete data with CreateFromDataEx and signals the
        /// waiting LeExtendedCreateConnection command. The parse is not wrapped, so a parse
        /// exception reaches the caller.
        /// </summary>
        protected virtual Task ProcessSubEvent_LeMetaEnhancedConnectionCompleteAsync(
            byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaEnhancedConnectionComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            var response = LeCreateConnectionResponse.CreateFromDataEx(data, index, packetInfo);

            _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeExtendedCreateConnection, response);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Forwards extended advertising reports only while the event sender has them enabled. The
        /// check comes before parsing, so disabled reports cost no parse work.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaExtendedAdvertisingReportAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaExtendedAdvertisingReport: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            if (!_hciEventSender.OnExtendedAdvertisingReportsReceivedEventEnabled)
            {
                return;
            }

            var reports = _eventDataParser.ParseLeExtendedAdvertisingReports(data, index, packetInfo);
            // A null result from the parser means nothing is forwarded.
            if (reports != null)
            {
                var mergedReports = _scanReportMerger.MergeLeExtendedAdvertisingReports(reports, _scanMergeEnabled);
                // When merging yields no reports, for example because they are being held back to
                // be combined, no event is raised.
                if(mergedReports.Any())
                    await _hciEventSender.OnExtendedAdvertisingReportsReceivedAsync(mergedReports, packetInfo, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Forwards new maximum data lengths for a connection. No pending command is signalled.
        /// </summary>
        protected virtual async Task ProcessSubEvent_LeMetaDataLengthChangeAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaDataLengthChange: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            // Ten bytes are needed: a 2-byte handle followed by four 2-byte values (max TX octets,
            // max TX time, max RX octets, max RX time) at offsets 2, 4, 6 and 8. The logged
            // "actual length" is the whole array length, not the length counted from index.
            if ((data.Length - index) < 10)
            {
                Logger.Warn("Received invalid LeMetaDataLengthChange data. Expected length: 10. Actual length: {0}", data.Length);
                return;
            }

            var connectionHandle = ConnectionHandle.UnsafeCreate(data, index);
            int maxTxOctets = BitConverter.ToUInt16(data, index + 2);
            int maxTxTime = BitConverter.ToUInt16(data, index + 4);
            int maxRxOctets = BitConverter.ToUInt16(data, index + 6);
            int maxRxTime = BitConverter.ToUInt16(data, index + 8);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(string.Format("LeMetaDataDataLength Change Event received: maxTxOctets: {0}, maxTxTime: {1}, maxRxOctets: {2}, maxRxTime: {3}",
                    maxTxOctets, maxTxTime, maxRxOctets, maxRxTime));
            }

            await _hciEventSender.OnLeDataLengthChangeEventReceivedAsync(connectionHandle, maxTxOctets, maxTxTime, maxRxOctets, maxRxTime, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes the waiting ReadRemoteVersionInfo command with the parsed data, or with an
        /// error response when parsing fails.
        /// </summary>
        protected virtual Task ProcessEvent_ReadRemoteVersionInfoCompleteAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessEvent_ReadRemoteVersionInfoComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            var response = SafeCreateFromData(CommandOpcode.ReadRemoteVersionInfo,
                ReadRemoteVersionInfoResponse.CreateFromData, data, index, packetInfo);
            _commandManager.FindAndSignalPendingCommand(CommandOpcode.ReadRemoteVersionInfo, response);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes the waiting LeReadRemoteUsedFeatures command with the parsed data, or with an
        /// error response when parsing fails.
        /// </summary>
        protected virtual Task ProcessSubEvent_LeMetaReadRemoteUsedFeaturesCompleteAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ProcessSubEvent_LeMetaReadRemoteUsedFeaturesComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            var response = SafeCreateFromData(CommandOpcode.LeReadRemoteUsedFeatures,
                LeReadRemoteUserFeaturesResponse.CreateFromData, data, index, packetInfo);
            _commandManager.FindAndSignalPendingCommand(CommandOpcode.LeReadRemoteUsedFeatures, response);

            return Task.CompletedTask;
        }

        private async Task ProcessEvent_EncryptionKeyRefreshCompleteAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("ProcessEvent_EncryptionKeyRefreshComplete: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            // Three bytes are needed: status (1 byte) and connection handle (2 bytes). Shorter
            // data is logged and dropped.
            if ((data.Length - index) < 3)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("Received invalid data for Encryption Key Refresh Event ({0})",
                        LoggingHelpers.DebugBufferToString(data.Skip(index)));
                }

                return;
            }

            var status = (HciErrorCode)(data[index]);
            var connectionHandle = ConnectionHandle.UnsafeCreate(data, index + 1);

            Logger.Debug("Encryption Key Refresh Complete Event received: Connection Handle: {0}, Status: {1}",
                connectionHandle, status);

            await _hciEventSender.OnEncryptionKeyRefreshCompleteReceivedAsync(connectionHandle, status,
                    packetInfo, cancellationToken).ConfigureAwait(false);
        }

        private async Task ProcessEvent_AuthenticatedPayloadTimeoutExpiredEventAsync(byte[] data, int index,
            IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("ProcessEvent_AuthenticatedPayloadTimeoutExpiredEvent: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            // Only the 2-byte connection handle is needed; shorter data is logged and dropped.
            if ((data.Length - index) < 2)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("Received invalid data for Authenticated Payload Timeout Expired Event ({0})",
                        LoggingHelpers.DebugBufferToString(data.Skip(index)));
                }

                return;
            }

            var connectionHandle = ConnectionHandle.UnsafeCreate(data, index);

            Logger.Debug("Authenticated Payload Timeout Expired Event received: Connection Handle: {0}",
                connectionHandle);

            await _hciEventSender.OnAuthenticatedPayloadTimeoutExpiredReceivedAsync(connectionHandle, packetInfo, cancellationToken).ConfigureAwait(false);
        }

        private async Task ProcessEvent_EncryptionChangeAsync(byte[] data, int index, IncomingPacketInfo packetInfo, CancellationToken cancellationToken)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("ProcessEvent_EncryptionChange: {0}  ({1})",
                    LoggingHelpers.DebugBufferToString(data.Skip(index)), packetInfo);
            }

            // Four bytes are needed: status, a 2-byte connection handle, and the
            // encryption-enabled byte that DecodeEncryptionStatus maps to On or Off.
            if ((data.Length - index) < 4)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.Warn("Received invalid data for Encryption Change event ({0})",
                        LoggingHelpers.DebugBufferToString(data.Skip(index)));
                }

                return;
            }

            var status = (HciErrorCode)(data[index]);
            var connectionHandle = ConnectionHandle.UnsafeCreate(data, index + 1);
            var encryptionEnabled = DecodeEncryptionStatus(data[index + 3]);

            Logger.Debug("Encryption Change Event received: Connection Handle: {0}, Status Code: {1}, Encryption Status: {2}",
                connectionHandle, status, encryptionEnabled);

            await _hciEventSender.OnEncryptionChangedReceivedAsync(connectionHandle, status, encryptionEnabled,
                packetInfo, cancellationToken).ConfigureAwait(false);
        }
        #endregion
    }
}
