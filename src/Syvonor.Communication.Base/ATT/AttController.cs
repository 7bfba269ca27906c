/*
 * Implements the client side of the Bluetooth LE Attribute Protocol for one connection. Public
 * request methods check their arguments, pack a request PDU with AttProtocolPacking and pass it to
 * the IAttLayer. The layer's reply is decoded by one of the static response handlers, which this
 * class registers per response opcode and exposes through GetResponseHandler. MtuSize bounds value
 * and chunk lengths; it is updated both by our own exchange and by one the peer starts, and each
 * change raises OnMtuSizeChange. Notifications and indications from the peer enter through
 * HandleServerInitiatedCommandsAsync and become OnNotification or OnIndication events. Long reads
 * and multi-part writes are built from repeated single-PDU requests.
 */
using Syvonor.ATT;
using Syvonor.ATT.Exceptions;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.Communication.Base.ATT
{
    // ReSharper disable once InconsistentNaming
    public class AttController : BaseController, IAttController
    {
        /// <summary>
        /// The logger is fetched from LogManager on every access rather than held in a field.
        /// ValidateAll also returns it so the base constructor can receive it.
        /// </summary>
        private static ILogger Logger => LogManager.GetLogger<AttController>();

        /// <summary>
        /// Every request and command is sent through this layer, which also supplies the fallback
        /// indication handler. It is set once in the constructor, and ValidateAll has already
        /// rejected null by then.
        /// </summary>
        private readonly IAttLayer _attLayer;
        private readonly SemaphoreSlim _setMtuSizeSemaphore;
        /// <summary>
        /// Set only after NegotiateMTUSizeAsync's exchange completes without throwing, so a failed
        /// exchange leaves it false and a later call tries again. A peer-initiated exchange does
        /// not set it.
        /// </summary>
        private bool _mtuSizeNegotiated;
        /// <summary>
        /// Sequence number handed to each ServerInitiatedEventArgs. The current value is used and
        /// then incremented, so the first event carries 0, and each value inside a
        /// multiple-notification packet gets its own number.
        /// </summary>
        private long _serverInitiatedEventCounter;
        /// <summary>
        /// Flag values passed to PackExecuteWriteRequest: true commits the queued prepared writes
        /// and false discards them.
        /// </summary>
        private const bool WriteAllPendingData = true;
        private const bool ClearPendingData = false;
        /// <summary>
        /// Maps each response opcode to its decoder. The table is built once in the constructor and
        /// read through GetResponseHandler.
        /// </summary>
        private readonly Dictionary<ResponseOpcode, AttResponseHandler> _responseHandlers;
        /// <summary>
        /// Shared zero-length buffer that ReadRequestAsync returns when the ATT layer yields no
        /// response object.
        /// </summary>
        private static readonly byte[] EmptyBuffer = Array.Empty<byte>();
        /// <summary>
        /// One-byte packet sent as the acknowledgement for a received indication. It is sent
        /// without waiting for a reply; see IndicationSignalAckCallbackAsync.
        /// </summary>
        private static readonly byte[] ValueConformationCommand = {0x1E};

        /// <summary>
        /// Read from the connection info on each access, not cached.
        /// </summary>
        public ConnectionState ConnectionState => ConnectionInfo.State;
       
        /// <summary>
        /// Read from the ATT layer each time, so an indication uses whatever handler the layer
        /// holds at that moment. It is used only when OnIndication has no subscribers.
        /// </summary>
        public ServerInitiatedCallback DefaultIndicationHandler => _attLayer.DefaultIndicationHandler;

        /// <summary>
        /// Current ATT MTU in bytes. It starts at AttConsts.MinMTUSize and changes only through
        /// ChangeMtuSizeAsync. Request size limits, write chunk sizes and the end test of long
        /// reads are all derived from it.
        /// </summary>
        public ushort MtuSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Raised once per notified value, including each value carried inside a Multiple Handle
        /// Value Notification.
        /// </summary>
        public event AsyncEventHandler<ServerInitiatedEventArgs> OnNotification;
        /// <summary>
        /// Raised for indications. If it has no subscribers, the indication goes to
        /// DefaultIndicationHandler instead.
        /// </summary>
        public event AsyncEventHandler<ServerInitiatedEventArgs> OnIndication;
        /// <summary>
        /// Raised after MtuSize has already been changed. The args carry the new size, the previous
        /// size and which side started the exchange.
        /// </summary>
        public event AsyncEventHandler<MtuSizeChangedEventArgs> OnMtuSizeChange;


        /// <summary>
        /// ValidateAll runs inside the base-constructor argument list. A null connectionInfo or
        /// attLayer therefore throws ArgumentNullException before the base constructor or any field
        /// assignment here runs.
        /// </summary>
        public AttController(IConnectionInfo connectionInfo, IAttLayer attLayer) : base(ValidateAll(connectionInfo, attLayer), connectionInfo)
        {
            _attLayer = attLayer;
            _setMtuSizeSemaphore = new SemaphoreSlim(1, 1);
            
            // The minimum MTU is the working size until an exchange raises it.
            MtuSize = (ushort)AttConsts.MinMTUSize;
            // Although this is an instance call, the table refers only to static handlers, so
            // every controller gets the same mapping.
            _responseHandlers = GetResponseHandlerMap(); 

            ControllerLogDebug("Instantiating {0}(Connection Handle: {1})", nameof(AttController), connectionInfo.ConnectionHandle);
        }

        // ATT_EXCHANGE_MTU_REQUEST, ATT_EXCHANGE_MTU_RESPONSE

        public virtual async Task<ushort> NegotiateMTUSizeAsync(
            ushort mtuSize = 512,
            CancellationToken cancellationToken = default)
        {
            // Performs the MTU exchange at most once per controller. The first successful call
            // runs ExchangeMtuRequestAsync with the requested size (512 by default). Later calls
            // only log a warning and return the current MtuSize.
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("NegotiateMTUSize(Connection Handle: {0})", ConnectionHandle);
            }

            if (!_mtuSizeNegotiated)
            {
                await ExchangeMtuRequestAsync(mtuSize, cancellationToken).ConfigureAwait(false);
                // Set after the await, so an exception from the exchange (for example a size out
                // of range) leaves negotiation open for another attempt.
                _mtuSizeNegotiated = true;
            }
            else
            {
                ControllerLogWarn("MTU Size already negotiated. Skipping! (Connection Handle: {0})", ConnectionHandle);
            }

            // Returns the size actually in effect. This can be smaller than requested, or a size
            // chosen by a peer-initiated exchange.
            return MtuSize;
        }

        public virtual async Task<ExchangeMTUResponse> ExchangeMtuRequestAsync(ushort requestedMtuSize, CancellationToken cancellationToken)
        {
            // The requested size must lie within AttConsts.MinMTUSize..MaxMTUSize. Anything
            // outside throws before a packet is built or sent.
            if (requestedMtuSize < AttConsts.MinMTUSize)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedMtuSize), $"Cannot request MTU size less than {AttConsts.MinMTUSize} bytes");
            }
            if (requestedMtuSize > AttConsts.MaxMTUSize)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedMtuSize), $"Cannot request MTU size larger than {AttConsts.MaxMTUSize} bytes");
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ExchangeMtuRequest(Connection Handle: {0}, MtuSize: {1})", ConnectionHandle, requestedMtuSize);
            }

            // Exchange ATT MTU Size - best effort
            var request = AttProtocolPacking.PackExchangeMtuRequest(requestedMtuSize);
            // Snapshot taken before the await. A peer-initiated exchange handled while this
            // request is outstanding changes MtuSize through ChangeMtuSizeAsync, and the
            // comparison below detects that.
            var originalValue = MtuSize;
            var response = await SendAttCommandAsync<ExchangeMTUResponse>(ResponseOpcode.ExchangeMtuResponse, request, cancellationToken).ConfigureAwait(false);  
            Logger.Debug("ExchangeMtuRequest response : {0}", response);

            // The result is applied only if nothing changed MtuSize meanwhile, and it is the
            // smaller of our request and the server's MTU. For example, requesting 512 against a
            // server MTU of 247 sets 247, and requesting 100 against 247 sets 100. Otherwise the
            // size set by the other exchange is kept and only a warning is logged.
            if (MtuSize == originalValue)
            {
                if (requestedMtuSize > response.ServerMTU)
                {
                    await ChangeMtuSizeAsync(response.ServerMTU, MtuSizeChangeOrigin.Master, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await ChangeMtuSizeAsync(requestedMtuSize, MtuSizeChangeOrigin.Master, cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                Logger.Warn("Exchange MTU crossover. Was negotiated to {0} (from {1} but MTU size was changed to {2} in the meantime. MTU Size is now {2})",
                    response.ServerMTU, originalValue, MtuSize);
            }

            // The server's response is returned even when its MTU was not applied.
            return response;
        }

        /// <summary>
        /// Decodes an Exchange MTU response: byte 0 is the opcode and bytes 1-2 hold the server's
        /// MTU, which is passed to the waiting request as read. ExchangeMtuRequestAsync then limits
        /// it by taking the smaller of the two sizes.
        /// </summary>
        private static void ExchangeMtuResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            // We are relying on a guarantee by GattConnection that any invalid MTU responses are filtered out
            // before the packet reaches us.

            if (packet.Length < 3)
            {
                // Fewer than three bytes cannot hold the opcode plus the 16-bit MTU.
                throw new AttException("Invalid packet size");
            }

            ushort mtuSize = BitConverter.ToUInt16(packet, 1);

            wfr.SignalCompleted(new ExchangeMTUResponse(mtuSize));
        }


        // ATT_FIND_INFORMATION_REQUEST, ATT_FIND_INFORMATION_RESPONSE

        /// <summary>
        /// Sends a Find Information Request, which catches any Attributes in the given range and their UUIDs. This request may have a single response packet incomplete; 
        /// the caller should call it again using the Max Handle found in the first response to get the next batch.
        /// (Or just call FindInformationAsyncAll()
        /// </summary>
        /// <param name="startHandle">First Handle to return</param>
        /// <param name="endHandle">Last Handle to return</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual async Task<FindInformationResponse> FindInformationRequestAsync(AttributeHandle startHandle,
            AttributeHandle endHandle, CancellationToken cancellationToken)
        {
            // Sends a single request, so a partial result must be continued from the next handle,
            // as FindInformationRequestAllAsync does. A null result from the ATT layer is replaced
            // by an empty response, so callers always get an object whose Items may be empty.
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("FindInformationRequest(Connection Handle: {0}, StartHandle: {1}, EndHandle: {2})", ConnectionHandle, startHandle, endHandle);
            }
            // Equal handles are allowed and search just that one handle.
            if (startHandle > endHandle)
            {
                throw new ArgumentOutOfRangeException(nameof(startHandle), "endHandle must be greater or equal to startHandle");
            }

            // Do the Bluetooth LE stuff
            var request = AttProtocolPacking.PackFindInformationRequest(startHandle, endHandle);
            return await SendAttCommandAsync<FindInformationResponse>(ResponseOpcode.FindInformationResponse, request, cancellationToken).ConfigureAwait(false) ?? new FindInformationResponse(Enumerable.Empty<HandleUuidPair>());
        }


        /// <summary>
        /// Helper method, sends a Find Information  Request multiple times as needed to get all the data in the given handle range.
        /// </summary>
        /// <param name="startHandle"></param>
        /// <param name="endHandle"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public virtual async Task<FindInformationResponse> FindInformationRequestAllAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken)
        {
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("FindInformationRequestAllAsync(Connection Handle: {0}, StartHandle: {1}, EndHandle: {2})", ConnectionHandle, startHandle, endHandle);
            }
            // Same range rule as the single request. It is checked here too, so a bad range fails
            // before the first round.
            if (startHandle > endHandle)
            {
                throw new ArgumentOutOfRangeException(nameof(startHandle), "endHandle must be greater or equal to startHandle");
            }

            // ret accumulates items across responses; maxHandle is the handle the next round
            // starts from.
            var ret = new List<HandleUuidPair>();
            var maxHandle = startHandle;

            do
            {
                // Each round asks for maxHandle..endHandle. An empty response, including the
                // substituted empty one, ends the loop.
                var response = await FindInformationRequestAsync(maxHandle, endHandle, cancellationToken).ConfigureAwait(false);
                if (response.Items.Count == 0)
                {
                    break;
                }

                ret.AddRange(response.Items);
                // Resumes one past the highest handle returned. For example, a range 0x0001-0x0020
                // whose first response ends at 0x000A continues from 0x000B. The loop stops once
                // the next start passes endHandle.
                maxHandle = response.Items.Max(x => x.Handle).AddOneHandle();

            } while (maxHandle <= endHandle);

            // Items from all rounds are combined in arrival order into one response.
            return new FindInformationResponse(ret);
        }

        /// <summary>
        /// Decodes a Find Information response: byte 1 is the format and records start at byte 2.
        /// Format 0x01 gives 4-byte records (2-byte handle plus 16-bit UUID). Format 0x02 gives
        /// 18-byte records (2-byte handle plus 128-bit UUID). Any other format throws.
        /// </summary>
        private static void FindInformationResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            // We are relying on a guarantee by GattConnection that any invalid MTU responses are filtered out
            // before the packet reaches us.

            if (packet.Length < 2)
            {
                // Two bytes are needed before the format byte at index 1 can be read.
                throw new AttException("Invalid packet size");
            }

            byte formatType = packet[1];
            if (formatType != 0x01 && formatType != 0x02)
            {
                throw new AttException("Invalid format: {0}", formatType);
            }

            // Record size and UUID width are both chosen from the same format byte, so they always
            // agree.
            var list =
                AttHelpers.GenericParseList<HandleUuidPair>(
                    2,
                    formatType == 0x01? 4 : 18, 
                    packet,
                    (d, i) => { 
                        var handle = BitConverter.ToUInt16(d, i);
                        // For a record whose handle is 0, the callback returns null instead of
                        // building a pair.
                        if (handle == 0)
                        {
                            return null;
                        }

                        var attributeHandle = new AttributeHandle(handle);
                        // The UUID starts right after the 2-byte handle inside the same record.
                        var uuid = Uuid.Create(d, i + 2, formatType == 0x01 ? 16 : 128);
                        return new HandleUuidPair(attributeHandle, uuid);
                    });

            wfr.SignalCompleted(new FindInformationResponse(list));
        }

        // ATT_FIND_BY_TYPE_VALUE_REQUEST/RESPONSE

        /// <summary>
        /// Sends a Find By Type Value Request ina synchronous manner.
        /// </summary>
        /// <param name="startHandle">First handle in the search.</param>
        /// <param name="endHandle">Last handle the search should cover</param>
        /// <param name="attributeType">
        /// Uuid giving the Attribute Type to search for. Throws System.ArgumentException if this is not 16-bit; 
        /// Bluetooth LE spec doesn't allow 128 bit or 32 bit here for this command
        /// </param>
        /// <param name="value">byte[] of Value to search for. Cannot be larger than the MTU size. Can be null, which will search for everything with zero length.</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <exception cref="ArgumentException">Invalid argument value</exception>
        public virtual async Task<FindByTypeResponse> FindByTypeValueRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType,
            byte[] value, CancellationToken cancellationToken)
        {
            // Arguments are checked in this order: handle range, a non-null attribute type, a
            // 16-bit type, then the value length.
            if (startHandle > endHandle)
            {
                throw new ArgumentOutOfRangeException(nameof(startHandle), "endHandle must be greater or equal to startHandle");
            }
            if (attributeType == null)
            {
                throw new ArgumentNullException(nameof(attributeType));
            }
            attributeType.Expect16Bit(nameof(attributeType));
            if (value == null)
            {
                value = new byte[0];
            }

            // This is the room left in one PDU after the opcode (1), start handle (2), end handle
            // (2) and attribute type (2). For example, an MtuSize of 23 allows at most 16 value
            // bytes.
            int maxLength = MtuSize - 7;
            if (value.Length > maxLength)
            {
                throw new ArgumentException($"Cannot be longer than {maxLength} bytes", nameof(value));
            }

            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("FindByTypeValueRequest(Connection Handle: {0}, StartHandle: {1}, EndHandle: {2}, AttrType: {3}, Value: {4})",
                    ConnectionHandle, startHandle, endHandle, attributeType, value.DebugBufferToString());
            }

            // Do the Bluetooth LE stuff.
            var request = AttProtocolPacking.PackFindByTypeValueRequest(startHandle, endHandle, attributeType, value);
            var ret = await SendAttCommandAsync<FindByTypeResponse>(ResponseOpcode.FindByTypeValueResponse, request, 
                cancellationToken).ConfigureAwait(false);

            // Just returns an empty thing if we didn't get any results, so the caller can always assume success
            return ret ?? new FindByTypeResponse(Enumerable.Empty<HandleHandlePair>());
        }

        /// <summary>
        /// Decodes a Find By Type Value response. After the opcode byte come 4-byte records, each
        /// giving a found attribute handle and the end handle of its group.
        /// </summary>
        private static void FindByTypeResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            // We are relying on a guarantee by GattConnection that any invalid MTU responses are filtered out
            // before the packet reaches us.

            var list = AttHelpers.GenericParseList(
                1,
                4,
                packet,
                (d, i) =>
                {
                    var s = new AttributeHandle(d, i);
                    var e = new AttributeHandle(d, i + 2);
                    return new HandleHandlePair(s, e);
                });

            wfr.SignalCompleted(new FindByTypeResponse(list));
        }

        // ATT_READ_REQUEST, ATT_READ_RESPONSE

        public virtual async Task<ReadResponse> ReadRequestAsync(AttributeHandle attributeHandle,
            CancellationToken cancellationToken)
        {
            // Reads one attribute value. This call uses the overload that also passes the
            // attribute handle to the ATT layer along with the packed request.
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadRequestAsync(Connection Handle: {0}, Attribute Handle: {1})", ConnectionHandle, attributeHandle);
            }

            var request = AttProtocolPacking.PackReadRequest(attributeHandle);
            var value = await SendAttCommandAsync<ReadResponse>(ResponseOpcode.ReadResponse, request.ToArray(), attributeHandle, 
                cancellationToken).ConfigureAwait(false);
            // If the ATT layer gives no response object, a zero-length value is returned instead
            // of null.
            return value ?? await Task.FromResult(new ReadResponse(EmptyBuffer)).ConfigureAwait(false);      // signal no results by returning a zero-length Value
        }

        /// <summary>
        /// Decodes Read, Read Blob and Read Multiple responses alike (see GetResponseHandlerMap).
        /// Everything after the opcode byte is the value, so a 1-byte packet yields an empty value.
        /// </summary>
        private static void ReadResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            var dataLength = packet.Length - 1;
            var data = new byte[dataLength];
            Array.Copy(packet, 1, data, 0, dataLength);
            wfr.SignalCompleted(new ReadResponse(data));
        }
        
        // ATT_READ_MULTIPLE_VARIABLE_REQUEST/ATT_READ_MULTIPLE_RESPONSE
        
        private static void ReadMultipleVariableResponseHandler(byte[] packet, WaitForL2CapResponse wfr, ConnectionHandle connectionHandle)
        {
            if (packet.Length < 5)      // opcode (1) + length (2) + at least one byte of body
            {
                throw new AttException("Invalid packet size");
            }

            // Each entry from byte 1 on is a 2-byte little-endian length followed by that many
            // bytes. For example, opcode, 03 00, AA BB CC, 01 00, DD yields the two values {AA BB
            // CC} and {DD}.
            var data = new List<byte[]>();

            int offset = 1;
            while (offset < packet.Length)  // relying on being stopped when length is bigger than remaining data size
            {
                // A single trailing byte cannot hold a length, so parsing ends there and keeps the
                // values already decoded.
                if (offset + 2 > packet.Length)
                {
                    // Not enough data for the length field. Send what we got back so far. Should have been caught earlier.
                    break;
                }

                var length = GetUshort(packet, offset);
                offset += 2;

                // A length that runs past the end is cut to the remaining bytes. The last value
                // can then be shorter than announced, and the loop ends after it.
                if (offset + length > packet.Length)
                {
                    // We have an invalid length - something is very wrong here; either the stack is badly formed or an attacker is poking around.
                    // Send back what we got so far (if anything)
                    length = (ushort)(packet.Length - offset);
                }

                var value = new byte[length];
                Array.Copy(packet, offset, value, 0, length);
                offset += length;

                data.Add(value);
            }

            // A zero length is legal here and adds an empty value to the list.
            wfr.SignalCompleted(new ReadMultipleVariableResponse(data));
        }
        
        // ATT_READ_BY_TYPE_REQUEST/ATT_READ_BY_TYPE_RESPONSE
        
        public async Task<ReadByTypeResponse> ReadByTypeRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeType,
            CancellationToken cancellationToken)
        {
            // The handle range and a non-null 16- or 128-bit type are checked before logging or
            // sending.
            if (startHandle > endHandle)
            {
                throw new ArgumentOutOfRangeException(nameof(startHandle), "endHandle must be greater or equal to startHandle");
            }
            if (attributeType == null)
            {
                throw new ArgumentNullException(nameof(attributeType));
            }
            attributeType.Expect16Or128Bit(nameof(attributeType));

            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadByTypeRequest(Connection Handle: {0}, StartHandle: {1}, EndHandle: {2}, AttrType: {3})",
                    ConnectionHandle, startHandle, endHandle, attributeType);
            }

            var request = AttProtocolPacking.PackReadByTypeRequest(startHandle, endHandle, attributeType);
            var data = await SendAttCommandAsync<ReadByTypeResponse>(ResponseOpcode.ReadByTypeResponse, request, 
                cancellationToken).ConfigureAwait(false);
            // A null result from the ATT layer becomes an empty response, so callers can iterate
            // without a null check.
            return data ?? new ReadByTypeResponse(Enumerable.Empty<HandleDataPair>());
        }

        /// <summary>
        /// Decodes a Read By Type response. Byte 1 gives the size of every record and records start
        /// at byte 2. Each record holds a 2-byte handle followed by recordSize - 2 value bytes; for
        /// example, recordSize 7 yields a handle plus a 5-byte value.
        /// </summary>
        private static void ReadByTypeResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            if (packet.Length < 1)
            {
                throw new AttException("Invalid packet size");
            }

            byte recordSize = packet[1];
            // A size below 2 cannot hold a handle and throws.
            if (recordSize < 2 || recordSize > Byte.MaxValue) // yay, pointless test - don't care.
            {
                throw new AttException("Invalid Length field in ReadByTypeResponse");
            }

            var list =
                AttHelpers.GenericParseList(
                    2,
                    recordSize,
                    packet,
                    (d, i) =>
                    {
                        var attributeHandle = new AttributeHandle(d, i);
                        // The value is copied out with ToArray, so each pair owns its own bytes.
                        var value = d.SubArray(i + 2, recordSize - 2);
                        return new HandleDataPair(attributeHandle, value.ToArray());
                    });

            wfr.SignalCompleted(new ReadByTypeResponse(list));
        }

        // ATT_READ_BY_GROUP_TYPE_REQUEST, ATT_READ_BY_GROUP_TYPE_RESPONSE

        public virtual async Task<ReadByGroupTypeResponse> ReadByGroupTypeRequestAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid attributeGroupType,
            CancellationToken cancellationToken)
        {
            // Same checks as ReadByTypeRequestAsync, with the group type in place of the attribute
            // type.
            if (startHandle > endHandle)
            {
                throw new ArgumentOutOfRangeException(nameof(startHandle), "endHandle must be greater or equal to startHandle");
            }
            if (attributeGroupType == null)
            {
                throw new ArgumentNullException(nameof(attributeGroupType));
            }
            attributeGroupType.Expect16Or128Bit(nameof(attributeGroupType));

            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadByGroupTypeRequest(Connection Handle: {0}, StartHandle: {1}, EndHandle: {2}, AttrGroupType: {3})",
                    ConnectionHandle, startHandle, endHandle, attributeGroupType);
            }

            var request = AttProtocolPacking.PackReadByGroupTypeRequest(startHandle, endHandle, attributeGroupType);
            var attributes = await SendAttCommandAsync<ReadByGroupTypeResponse>(ResponseOpcode.ReadByGroupTypeResponse, 
                request, cancellationToken).ConfigureAwait(false);
            // A null result is replaced by an empty response, as in the other discovery requests.
            return attributes ?? new ReadByGroupTypeResponse(Enumerable.Empty<AttributeData>());
        }

        /// <summary>
        /// Decodes a Read By Group Type response. Byte 1 gives the record size and records start at
        /// byte 2. Each record holds a start handle, an end handle and recordSize - 4 value bytes;
        /// for example, recordSize 6 leaves a 2-byte value and 20 leaves a 16-byte value.
        /// </summary>
        private static void ReadByGroupTypeResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            // We are relying on a guarantee by GattConnection that any invalid MTU responses are filtered out
            // before the packet reaches us.

            if (packet.Length < 1)
            {
                throw new AttException("Invalid packet size");
            }

            byte recordSize = packet[1];
            // A size below 4 cannot hold both handles and throws.
            if (recordSize < 4 || recordSize > Byte.MaxValue)   // yay, pointless test - don't care.
            {
                throw new AttException("Invalid Length field in ReadByGroupTypeResponse");
            }

            var list = 
                AttHelpers.GenericParseList(
                2,
                recordSize,
                packet, 
                (d, i) => {
                    var s = new AttributeHandle(d, i);
                    var e = new AttributeHandle(d, i + 2);
                    var value = d.SubArray(i + 4, recordSize - 4);
                    return new AttributeData(s, e, value.ToArray());
                });

            wfr.SignalCompleted(new ReadByGroupTypeResponse(list));
        }

        // ATT_READ_BLOB_REQIEST, ATT_READ_BLOB_RESPONSE

        public virtual async Task<ReadResponse> ReadBlobRequestAsync(AttributeHandle attributeHandle, int offset, 
            CancellationToken cancellationToken)
        {
            // The offset is an int, so a negative value is rejected here before
            // PackReadBlobRequest encodes it.
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadBlobRequest(Connection Handle: {0}, Attribute Handle: {1}, Offset: {2})", ConnectionHandle, attributeHandle, offset);
            }
            var request = AttProtocolPacking.PackReadBlobRequest(attributeHandle, offset);
            // The response is decoded by ReadResponseHandler and returned as received, with no
            // empty substitute for a null result.
            return await SendAttCommandAsync<ReadResponse>(ResponseOpcode.ReadBlobResponse, request.ToArray(), attributeHandle, cancellationToken).ConfigureAwait(false);
        }


        // ATT_READ_MULTIPLE_REQUEST, ATT_READ_MULTIPLE_RESPONSE

        public virtual async Task<ReadResponse> ReadMultipleRequestAsync(
            CancellationToken cancellationToken,
            params AttributeHandle[] attributeHandles)
        {
            // Read Multiple needs at least two handles; fewer throw before sending. The response
            // goes through ReadResponseHandler, so all values come back in one concatenated buffer
            // with no boundaries between them.
            if (attributeHandles == null)
            {
                throw new ArgumentNullException(nameof(attributeHandles));
            }
            if (attributeHandles.Length < 2)
            {
                throw new ArgumentException("Must specify at least two Attribute Handles", nameof(attributeHandles));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadMultipleRequest(Connection Handle: {0}, Attribute Handles: [{1}])", ConnectionHandle, string.Join(", ", attributeHandles.Select(h => h.ToString())));
            }
            var request = AttProtocolPacking.PackReadMultipleRequest(attributeHandles);
            return await SendAttCommandAsync<ReadResponse>(ResponseOpcode.ReadMultipleResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Packs first and then rejects the request if the packed PDU, opcode included, is longer
        /// than MtuSize. A null attributeHandles throws ArgumentNullException from ToArray.
        /// </summary>
        public virtual async Task<ReadMultipleVariableResponse> ReadMultipleVariableRequestAsync(IEnumerable<AttributeHandle> attributeHandles, CancellationToken cancellationToken)
        {
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("ReadMultipleVariableRequestAsync(Connection Handle: {0})", ConnectionHandle);
            }

            var request = AttProtocolPacking.PackReadMultipleVariableRequest(attributeHandles.ToArray());
            if (request.Length > MtuSize)
            {
                throw new ArgumentException(nameof(attributeHandles));
            }    

            // Values arrive as separate buffers (see ReadMultipleVariableResponseHandler). The ATT
            // layer's result is returned without an empty substitute.
            var data = await SendAttCommandAsync<ReadMultipleVariableResponse>(ResponseOpcode.ReadMultipleVariableResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
            return data;
        }

        // ATT_WRITE_REQUEST, ATT_WRITE_RESPONSE

        public virtual async Task<WriteResponse> WriteRequestAsync(AttributeHandle attributeHandle,
            byte[] data, CancellationToken cancellationToken)
        {
            // Writes and waits for the Write Response. The data may be empty but not null.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("WriteRequest(Connection Handle: {0}, Attribute Handle: {1}, Data: {2})", ConnectionHandle, attributeHandle, data.DebugBufferToString());
            }
            var request = AttProtocolPacking.PackWriteRequest(attributeHandle, data);
            // The Write Response carries no fields; SimpleResponseHandler produces it.
            return await SendAttCommandAsync<WriteResponse>(ResponseOpcode.WriteResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Used for responses whose only content is the opcode. The packet is ignored and a new T
        /// is completed.
        /// </summary>
        private static void SimpleResponseHandler<T>(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle) where T : SimpleResponse, new()
        {
            wfr.SignalCompleted(new T());
        }


        // ATT_WRITE_COMMAND, ATT_WRITE_SIGNED_COMMAND

        public virtual async Task WriteCommandAsync(AttributeHandle attributeHandle, byte[] data,
            CancellationToken cancellationToken)
        {
            // A Write Command has no reply. The returned task reflects only
            // SendAttCommandNoResponseAsync, and the server sends no confirmation.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("WriteCommand(Connection Handle: {0}, Attribute Handle: {1}, Data: {2})", ConnectionHandle,
                    attributeHandle, data.DebugBufferToString());
            }

            var packet = AttProtocolPacking.PackWriteCommand(attributeHandle, data);
            await SendAttCommandNoResponseAsync(packet, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task WriteSignedCommandAsync(AttributeHandle attributeHandle, byte[] data, byte[] signature,
            CancellationToken cancellationToken)
        {
            // Requires a signature of exactly 12 bytes, which is packed together with the data.
            // The signature is left out of the log line.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (signature == null)
            {
                throw new ArgumentNullException(nameof(signature));
            }
            if (signature.Length != 12)
            {
                throw new ArgumentException("Signature must be 12 bytes", nameof(signature));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("WriteSignedCommand(Connection Handle: {0}, Attribute Handle: {1}, Data: {2}, Signature: ...)", 
                    ConnectionHandle, attributeHandle, data.DebugBufferToString());
            }

            var packet = AttProtocolPacking.PackWriteSignedCommand(attributeHandle, data, signature);
            await SendAttCommandNoResponseAsync(packet, cancellationToken).ConfigureAwait(false);
        }
        // ATT_PREPARE_WRITE_REQUEST, ATT_PREPARE_WRITE_RESPONSE

        public virtual async Task<PrepareWriteResponse> PrepareWriteRequestAsync(AttributeHandle attributeHandle, ushort offset,
            byte[] data, CancellationToken cancellationToken)
        {
            // Queues one part of a long write at the given offset. The server echoes handle,
            // offset and value back in the PrepareWriteResponse, which
            // BulkWriteReliableRequestAsync compares with what was sent.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("PrepareWriteRequest(Connection Handle: {0}, Attribute Handle: {1}, Offset: {2}, Data: {3})", ConnectionHandle, attributeHandle, offset, data.DebugBufferToString());
            }
            var request = AttProtocolPacking.PackPrepareWriteRequest(attributeHandle, offset, data);
            return await SendAttCommandAsync<PrepareWriteResponse>(ResponseOpcode.PrepareWriteResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Decodes the echo: handle at bytes 1-2, offset at bytes 3-4, and the value from byte 5 to
        /// the end.
        /// </summary>
        private static void PrepareWriteResponseHandler(byte[] packet, WaitForL2CapResponse wfr,
            ConnectionHandle connectionHandle)
        {
            // We are relying on a guarantee by GattConnection that any invalid MTU responses are filtered out
            // before the packet reaches us.

            if (packet.Length < 5)
            {
                // Five bytes are the minimum for opcode, handle and offset. A 5-byte packet yields
                // an empty value.
                throw new AttException("Invalid packet size");
            }

            var attributeHandle = new AttributeHandle(packet, 1);
            var offset = BitConverter.ToUInt16(packet, 3);
            var data = packet.Skip(5).ToArray();

            wfr.SignalCompleted(new PrepareWriteResponse(attributeHandle, offset, data));
        }


        // ATT_EXECUTE_WRITE_REQUEST/ATT_WXECUTE_WRITE_RESPONSE

        public virtual async Task<ExecuteWriteResponse> ExecuteWriteRequestAsync(CancellationToken cancellationToken)
        {
            // Commits all prepared writes queued on the server, using WriteAllPendingData. The API
            // log call here is not gated by IsApiLogEnabled.
            LogApiCall("ExecuteWriteRequest()");
            var request = AttProtocolPacking.PackExecuteWriteRequest(WriteAllPendingData);
            return await SendAttCommandAsync<ExecuteWriteResponse>(ResponseOpcode.ExecuteWriteResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<CancelPrepareWriteResponse> CancelPrepareWriteRequestAsync(CancellationToken cancellationToken)
        {
            // Sends the same Execute Write Request with ClearPendingData so the server drops the
            // queued parts. The ExecuteWriteResponse is awaited and then replaced by a new
            // CancelPrepareWriteResponse.
            LogApiCall("ClearPrepareWriteResponse()");
            var request = AttProtocolPacking.PackExecuteWriteRequest(ClearPendingData);
            await SendAttCommandAsync<ExecuteWriteResponse>(ResponseOpcode.ExecuteWriteResponse, request.ToArray(), cancellationToken).ConfigureAwait(false);
            return new CancelPrepareWriteResponse();
        }

        // Multiple-part Write sequences

        public virtual async Task<ExecuteWriteResponse> BulkWriteRequestAsync(AttributeHandle attributeHandle, byte[] data, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("BulkWriteRequest(Connection Handle: {0}, Attribute Handle: {1}, Data: {2})", ConnectionHandle, attributeHandle, data.DebugBufferToString());
            }

            // Data that fits in one Write Request (MtuSize minus opcode and handle) is sent that
            // way; with an MtuSize of 23 that is up to 20 bytes. A new ExecuteWriteResponse is
            // returned so the result type matches the multi-part path.
            if (data.Length <= MtuSize - 3)     // opcode + attribute handle
            {
                // Should have just used WriteRequest
                if (IsControllerDebugEnabled)
                {
                    ControllerLogDebug("BulkWriteRequest: Data short than MtuSize. Going to WriteRequest() instead. MtuSize: {0}, data: {1}", MtuSize - 3, data.Length);
                }
                await WriteRequestAsync(attributeHandle, data, cancellationToken).ConfigureAwait(false);
                return new ExecuteWriteResponse();
            }

            // Send the data in multiple parts (needs to fit within opcode, handle, offset, MtuSize)
            ushort index = 0;
            // Each Prepare Write also carries a 2-byte offset, leaving MtuSize - 5 bytes per part.
            // For example, an MtuSize of 23 and 50 bytes of data send parts of up to 18 bytes at
            // offsets 0, 18 and 36, followed by one Execute Write. The echoed responses are not
            // compared here.
            int maxPartLength = MtuSize - 5;
            do
            {
                var part = data.SubArray(index, maxPartLength);
                await PrepareWriteRequestAsync(attributeHandle, index, part, cancellationToken).ConfigureAwait(false);
                // The index advances by the part's actual length, so the loop ends once the index
                // reaches data.Length. Both the index and the packed offset are ushort.
                index += (ushort)part.Length;
            } while (index < data.Length);

            // And do the write
            return await ExecuteWriteRequestAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same chunking as BulkWriteRequestAsync, but starts at the given attribute
        /// offset, has no single-write shortcut, and checks every echoed PrepareWriteResponse
        /// against what was sent. Any mismatch in handle, offset, length or content cancels all
        /// queued parts before throwing AttReliableWriteException, so nothing is committed.
        /// </summary>
        public virtual async Task<ExecuteWriteResponse> BulkWriteReliableRequestAsync(AttributeHandle attributeHandle, ushort offset, byte[] data, 
            CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Logger.IsApiLogEnabled())
            {
                LogApiCall("BulkWriteReliableRequest(Connection Handle: {0}, Attribute Handle: {1}, Data: {2})", ConnectionHandle, attributeHandle, data.DebugBufferToString());
            }

            // Send the data in multiple parts (needs to fit within opcode, handle, offset, MtuSize)
            ushort index = offset;
            // index is the attribute offset and index - offset the position in data. For example,
            // offset 100, an MtuSize of 23 and 30 bytes send 18 bytes at 100 and 12 bytes at 118.
            int maxPartLength = MtuSize - 5;
            do
            {
                var part = data.SubArray(index - offset, maxPartLength);
                var prepareWriteResponse = await PrepareWriteRequestAsync(attributeHandle, index, part, cancellationToken).ConfigureAwait(false);
                if (prepareWriteResponse.AttributeHandle != attributeHandle)
                {
                    await CancelPrepareWriteRequestAsync(cancellationToken).ConfigureAwait(false);
                    throw new AttReliableWriteException("Attribute Handle mismatch");
                }
                if (prepareWriteResponse.Offset != index)
                {
                    await CancelPrepareWriteRequestAsync(cancellationToken).ConfigureAwait(false);
                    throw new AttReliableWriteException("Offset mismatch");
                }
                if (prepareWriteResponse.Value.Length != part.Length)
                {
                    await CancelPrepareWriteRequestAsync(cancellationToken).ConfigureAwait(false);
                    throw new AttReliableWriteException("Data length mismatch");
                }
                if (!prepareWriteResponse.Value.SequenceEqual(part))
                {
                    await CancelPrepareWriteRequestAsync(cancellationToken).ConfigureAwait(false);
                    throw new AttReliableWriteException("Data content mismatch");
                }

                // The loop is do-while, so at least one Prepare Write is attempted even for empty
                // data.
                index += (ushort)part.Length;
            } while (index - offset < data.Length);

            // And do the write
            return await ExecuteWriteRequestAsync(cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Receives and responds to an MTU size exchange from a slave device.
        /// </summary>
        /// <param name="packet">Incoming packet containing MTU Size change request</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <returns>Outgoing packet (MTU Size change response) as a byte[]</returns>
        public async Task<byte[]> SlaveInitiatedExchangeMtuSizeAsync(byte[] packet, CancellationToken cancellationToken)
        {
            // Answers a peer's Exchange MTU Request and returns the response packet for the caller
            // to send. A packet too short to hold a 16-bit MTU, or one asking for less than
            // MinMTUSize, gets an invalid-PDU error response. A different opcode throws instead.
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }
            if (packet.Length < 3)
            {
                return AttProtocolPacking.AttErrorResponseInvalidPdu();
            }
            
            var requestOpcode = (RequestCommandOpcode) packet[0];
            if (IsControllerDebugEnabled)
            {
                ControllerLogDebug("Server Initiated Command dispatch. Opcode: {0}, Data: {1}", requestOpcode, packet.DebugBufferToString());
            }

            if (requestOpcode != RequestCommandOpcode.ExchangeMtuRequest)
            {
                throw new InvalidOperationException($"SlaveInitiatedExchangeMtuSize called with wrong opcode: {requestOpcode} (0x{packet[0]:X})");
            }

            // The requested size sits in bytes 1-2, right after the opcode.
            ushort requestedMtuSize = BitConverter.ToUInt16(packet, 1);
            Logger.Debug("Client-initiated Exchange MTU Request. MTU Size: {0}", requestedMtuSize);
            if (requestedMtuSize < AttConsts.MinMTUSize)
            {
                Logger.Warn("Client requested invalid MTU Size. Must be in the range {0}-{1}. Requested size: {2}",
                    AttConsts.MinMTUSize, AttConsts.MaxMTUSize, requestedMtuSize);
                return AttProtocolPacking.AttErrorResponseInvalidPdu();
            }
            
            // A request above MaxMTUSize is lowered to it. Any size in range is adopted as is
            // rather than combined with a size of our own.
            if (requestedMtuSize > AttConsts.MaxMTUSize)
            {
                Logger.Debug("Client requested ATT MTU Size {0} but we only support up to {1}. Negotiated down to {1}", requestedMtuSize, AttConsts.MaxMTUSize);
                requestedMtuSize = (ushort)AttConsts.MaxMTUSize;
            }
            
            // MtuSize is updated and OnMtuSizeChange awaited before the response packet is built,
            // so the response reports the new value.
            await ChangeMtuSizeAsync(
                mtuSize: requestedMtuSize,
                origin: MtuSizeChangeOrigin.Slave,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

            return AttProtocolPacking.PackExchangeMtuSizeResponse((ushort) MtuSize);
        }
        
        /// <summary>
        /// Entry point for incoming asynchronous messages from the remote device.
        /// </summary>
        /// <param name="opcode"><see cref="RequestCommandOpcode"/>Opcode of message</param>
        /// <param name="packet">Payload data</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <exception cref="ArgumentNullException">Packet was null</exception>
        /// <exception cref="InvalidOperationException"><see cref="RequestCommandOpcode"/> invalid/not implemented</exception>
        /// <returns></returns>
        public async Task HandleServerInitiatedCommandsAsync(RequestCommandOpcode opcode, byte[] packet, CancellationToken cancellationToken)
        {
            // Routes peer-initiated packets by the opcode the caller already decoded. The handlers
            // below skip byte 0 of the packet, and every opcode other than the three cases throws
            // InvalidOperationException.
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }

            if (IsControllerDebugEnabled)
            {
                ControllerLogDebug("Server Initiated Command dispatch. Opcode: {0}, Data: {1}", opcode, packet.ToHexString());
            }

            switch (opcode)
            {
                case RequestCommandOpcode.HandleValueNotification:
                    await HandleNotificationAsync(packet, cancellationToken).ConfigureAwait(false);
                    break;

                case RequestCommandOpcode.HandleValueIndication:
                    await HandleIndicationAsync(packet, cancellationToken).ConfigureAwait(false);
                    break;

                case RequestCommandOpcode.MultipleHandleValueNotification:
                    await HandleMultipleHandleValueNotificationAsync(packet, cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    throw new InvalidOperationException($"Unexpected opcode in HandleServerInitiatedCommands: {opcode} (0x{(byte)opcode:X})");
            }
        }


        /// <summary>
        /// Reads a value of any length by repeating Read Blob from startOffset. A part shorter than
        /// MtuSize - 1, the most a response carries after its opcode, marks the end. For example,
        /// an MtuSize of 23 reading a 50-byte value from 0 takes parts of 22, 22 and 6 bytes.
        /// </summary>
        public async Task<byte[]> ReadLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken)
        {
            if (startOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(startOffset), "Index must be positive");
            }
            if (IsControllerDebugEnabled)
            {
                ControllerLogDebug("ReadLongValue(Handle: {0}, StartOffset: {1})", valueHandle, startOffset);
            }

            var buffers = new List<byte[]>();

            int offset = startOffset;
            while (true)
            {
                var data = (await ReadBlobRequestAsync(valueHandle, offset, cancellationToken).ConfigureAwait(false)).Data.ToArray();
                buffers.Add(data);
                // A value that ends exactly on a full part triggers one more Read Blob at the
                // offset just past the data.
                if (data.Length < MtuSize - 1)
                {
                    break;
                }
                offset += data.Length;
            }

            // A single part is returned as is; several parts are joined by PackingHelpers.Combine.
            return buffers.Count == 1 ? buffers[0] : PackingHelpers.Combine(buffers);
        }

        /// <summary>
        /// Reads a 16-bit little-endian value; bytes 0x34 0x12 at index give 0x1234. Both index and
        /// index + 1 must lie inside the buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ushort GetUshort(byte[] buffer, int index)
        {
            return (ushort)((buffer[index + 1] << 8) | buffer[index]);
        }


        /// <summary>
        /// Returns the decoder registered for a response opcode, or null when none is registered.
        /// </summary>
        public AttResponseHandler GetResponseHandler(ResponseOpcode opcode)
        {
            return _responseHandlers.TryGetValue(opcode, out AttResponseHandler value)
                ? value
                : null;
        }

        /// <summary>
        /// Notifications pass no acknowledgement callback, since ATT notifications are not
        /// confirmed.
        /// </summary>
        private async Task HandleNotificationAsync(byte[] packet, CancellationToken cancellationToken)
        {
            await DoServerInitiatedEventsAsync(ServerInitiatedCommand.Notification, packet, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Indications pass IndicationSignalAckCallbackAsync along so the confirmation can be
        /// triggered through the event args.
        /// </summary>
        private async Task HandleIndicationAsync(byte[] packet, CancellationToken cancellationToken)
        {
            await DoServerInitiatedEventsAsync(ServerInitiatedCommand.Indication, packet, IndicationSignalAckCallbackAsync, cancellationToken).ConfigureAwait(false);
        }

        private async Task HandleMultipleHandleValueNotificationAsync(byte[] packet, CancellationToken cancellationToken)
        {
            await DoMultipleHandleNotificationAsync(packet, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared path for single notifications and indications. Byte 0 is the opcode, bytes 1-2
        /// are the attribute handle and the rest is the value. Packets under 3 bytes are logged and
        /// dropped, and a 3-byte packet gives an empty value.
        /// </summary>
        private async Task DoServerInitiatedEventsAsync(ServerInitiatedCommand command, byte[] packet, Func<CancellationToken, Task> signalAckCallback, CancellationToken cancellationToken)
        {
            string commandName = command.ToString();
            if (packet.Length < 3)      // Opcode byte + at least two bytes of handle
            {
                ControllerLogError("Bad {0} packet received", commandName);
                return;
            }

            var attributeHandle = AttributeHandle.UnsafeCreate(packet, 1);      
            int dataLength = packet.Length - 3;
            var value = new byte[dataLength];
            Array.Copy(packet, 3, value, 0, dataLength);

            // The args are disposed when the using block ends, which is after all handlers have
            // been awaited under AwaitAll.
            using (var args = new ServerInitiatedEventArgs(command, ConnectionHandle, attributeHandle, value, _serverInitiatedEventCounter, signalAckCallback))
            {
                // Incremented after the args have taken the current value, so each event carries
                // the number it was created with.
                _serverInitiatedEventCounter++;
                if (IsControllerDebugEnabled)
                {
                    ControllerLogDebug("{0} received: {1}", commandName, args);
                }

                switch (command)
                {
                    case ServerInitiatedCommand.Notification:
                        await EventHelpers.InvokeUserEventAsync(this, nameof(OnNotification), OnNotification, args, InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
                        break;

                    default:
                        // An indication goes to OnIndication subscribers if there are any,
                        // otherwise to the ATT layer's default handler. If neither exists, nothing
                        // here handles it.
                        if (OnIndication != null && OnIndication.GetInvocationList().Any())
                        {
                            await EventHelpers.InvokeUserEventAsync(this, nameof(OnIndication), OnIndication, args, InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await InvokeDefaultIndicationHandlerAsync(args, cancellationToken).ConfigureAwait(false);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Each entry becomes its own notification event, raised in packet order. Packets shorter
        /// than 9 bytes are rejected outright. A malformed entry stops parsing with an error log,
        /// but events for the entries before it have already been raised.
        /// </summary>
        private async Task DoMultipleHandleNotificationAsync(byte[] packet, CancellationToken cancellationToken)
        {
            // The ATT PDU must be as follows:
            //      Opcode (Byte 0): 35
            //      Attribute Handle #1(2 Bytes)
            //      Length of Attribute Value(2 Bytes)
            //      Attribute Value(1 to N Bytes)
            //      Attribute Handle #2(2 Bytes)
            //      (etc, as in first two entries)
            if (packet.Length < 9)
            {
                ControllerLogError("Bad MultipleHandleValueNotification packet received");
                return;
            }

            int offset = 1;
            while (offset < packet.Length)
            {
                // Four bytes are needed for the handle and the length before either is read.
                if (offset + 2 + 2 > packet.Length)
                {
                    ControllerLogError("Bad MultipleHandleValueNotification packet received");
                    return;
                }

                AttributeHandle attributeHandle = AttributeHandle.UnsafeCreate(packet, offset);
                offset += 2;

                ushort valueLength = GetUshort(packet, offset);
                offset += 2;
                // The value must fit in the rest of the packet. For example, at offset 5 in a
                // 9-byte packet any length over 4 is rejected.
                if (offset + valueLength > packet.Length)
                {
                    ControllerLogError("Bad MultipleHandleValueNotification packet received");
                    return;
                }

                var value = new byte[valueLength];
                Array.Copy(packet, offset, value, 0, valueLength);
                offset += valueLength;

                // No acknowledgement callback is passed, just as for single notifications.
                using (var args = new ServerInitiatedEventArgs(ServerInitiatedCommand.Notification, ConnectionHandle, attributeHandle, value, _serverInitiatedEventCounter, null))
                {
                    _serverInitiatedEventCounter++;

                    if (IsControllerDebugEnabled)
                    {
                        ControllerLogDebug("{0} received: {1}", ServerInitiatedCommand.Notification, args);
                    }

                    await EventHelpers.InvokeUserEventAsync(this, nameof(OnNotification), OnNotification, args, InvokeMethodAsync.AwaitAll, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Wraps the layer's ServerInitiatedCallback in an AsyncEventHandler so it runs through
        /// EventHelpers like a normal subscriber. handlerArgs is built once from args outside the
        /// lambda. Nothing happens if no default handler is set.
        /// </summary>
        private async Task InvokeDefaultIndicationHandlerAsync(ServerInitiatedEventArgs args, CancellationToken cancellationToken)
        {
            var defaultHandler = DefaultIndicationHandler;
            if (defaultHandler != null)
            {
                var handlerArgs = new ServerValueEventArgs(args);
                await EventHelpers.InvokeUserEventAsync(this, "OnIndication-Default", 
                    new AsyncEventHandler<ServerInitiatedEventArgs>(async (sender, e, eventCancellationToken) =>
                    {
                        await defaultHandler(handlerArgs, eventCancellationToken).ConfigureAwait(false);
                    }), 
                    args,
                    InvokeMethodAsync.AwaitAll,
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the confirmation on the thread pool and returns a completed task at once. The
        /// caller never waits for the send or sees its errors, and a failed send is only logged.
        /// </summary>
        private Task IndicationSignalAckCallbackAsync(CancellationToken cancellationToken)
        {
            ControllerLogDebug("IndicationSignalAckCallback: Dispatching to other thread");
            _ = Task.Run(async () =>
            {
                try
                {
                    ControllerLogDebug("IndicationSignalAckCallback: Sending ATT Command with no Response");
                    // The captured cancellation token is used for this background send.
                    await SendAttCommandNoResponseAsync(ValueConformationCommand, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ControllerLogError("IndicationSignalAckCallback: Error sending ATT Command with no Response: {0}", ex);
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// The only place MtuSize changes, used by both our own and peer-started exchanges. The
        /// property is set first, then OnMtuSizeChange is awaited for all handlers. The event args
        /// come from a factory holding the new size, the previous size and the origin.
        /// </summary>
        private async Task ChangeMtuSizeAsync(ushort mtuSize, MtuSizeChangeOrigin origin, CancellationToken cancellationToken)
        {
            ushort prevMtuSize = MtuSize;
            MtuSize = mtuSize;
            Logger.Debug("MTU Size set to : {0} (was {1})  ({2}-initiated request)", mtuSize, prevMtuSize, origin);

            await EventHelpers.InvokeUserEventAsync(this, nameof(OnMtuSizeChange), OnMtuSizeChange, 
                () => new MtuSizeChangedEventArgs(mtuSize, prevMtuSize, origin),
                InvokeMethodAsync.AwaitAll,
                cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Overload that also passes an attribute handle to the ATT layer; used by Read and Read
        /// Blob.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task<T> SendAttCommandAsync<T>(ResponseOpcode opcode, byte[] request, AttributeHandle? attributeHandle, CancellationToken cancellationToken)
            where T : AttResponseBase
        {
            return await _attLayer.SendAttCommandAsync<T>(opcode, ConnectionHandle, request, attributeHandle, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Used for PDUs that get no response: Write Command, Signed Write Command and the
        /// indication confirmation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task SendAttCommandNoResponseAsync(byte[] request, CancellationToken cancellationToken)
        {
            await _attLayer.SendAttCommandNoResponseAsync(ConnectionHandle, request, cancellationToken).ConfigureAwait(false);
        }


        /// <summary>
        /// Overload for requests not tied to one handle; it passes null as attributeHandle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private async Task<T> SendAttCommandAsync<T>(ResponseOpcode opcode, byte[] request, CancellationToken cancellationToken)
            where T : AttResponseBase
        {
            return await _attLayer.SendAttCommandAsync<T>(opcode, ConnectionHandle, request, attributeHandle: null, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Static so it can run inside the constructor's base call. It returns the logger that the
        /// base constructor takes.
        /// </summary>
        private static ILogger ValidateAll(IConnectionInfo connectionInfo, IAttLayer attLayer)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException(nameof(connectionInfo));
            }
            if (attLayer == null)
            {
                throw new ArgumentNullException(nameof(attLayer));
            }
            return Logger;
        }


        /// <summary>
        /// Read Blob and Read Multiple reuse ReadResponseHandler. Write and Execute Write responses
        /// carry no fields and use SimpleResponseHandler.
        /// </summary>
        private Dictionary<ResponseOpcode, AttResponseHandler> GetResponseHandlerMap()
        {
            return new Dictionary<ResponseOpcode, AttResponseHandler>
            {
                { ResponseOpcode.ExchangeMtuResponse, ExchangeMtuResponseHandler },
                { ResponseOpcode.FindInformationResponse, FindInformationResponseHandler },
                { ResponseOpcode.FindByTypeValueResponse, FindByTypeResponseHandler },
                { ResponseOpcode.ReadResponse, ReadResponseHandler },
                { ResponseOpcode.ReadByTypeResponse, ReadByTypeResponseHandler },
                { ResponseOpcode.ReadByGroupTypeResponse, ReadByGroupTypeResponseHandler },
                { ResponseOpcode.ReadBlobResponse, ReadResponseHandler },
                { ResponseOpcode.ReadMultipleResponse, ReadResponseHandler },
                { ResponseOpcode.WriteResponse, SimpleResponseHandler<WriteResponse> },
                { ResponseOpcode.PrepareWriteResponse, PrepareWriteResponseHandler },
                { ResponseOpcode.ExecuteWriteResponse, SimpleResponseHandler<ExecuteWriteResponse> },
                { ResponseOpcode.ReadMultipleVariableResponse, ReadMultipleVariableResponseHandler },
            };
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // Appends the current MTU to the base description.
            return $"{base.ToString()}, MtuSize: {MtuSize}";
        }
        
        
        #region IDisposable Support

        /// <summary>
        /// Does no work here; subclasses can override it to release their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

    }
}
