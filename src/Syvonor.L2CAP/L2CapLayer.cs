/*
 * Turns ACL data from the communicator into whole L2CAP PDUs and routes them to channel
 * subscribers, and wraps outgoing payloads in the four-byte L2CAP header. The constructor
 * registers the layer as the communicator's receiver, so incoming data arrives through
 * DispatchL2CAPDataAsync, which tells start fragments from continuation fragments. Fragments are
 * reassembled per connection handle. FullPacketReceivedAsync then checks the length and runs the
 * optional preprocessing hook. It hands the PDU to the subscribed L2CapChannel, or to the dynamic
 * channel dispatcher when that holds a queue for the connection and channel, or else drops it.
 * Subscriptions and channel reservations live in a ChannelReceiverMap owned by this layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.HCI;
using Syvonor.Logging;

namespace Syvonor.L2CAP
{
  public class L2CapLayer : IL2CapLayer, IL2CapReceiver, IDisposable
  {
    /// <summary>
    /// Optional hook run on each complete, length-checked PDU before routing. It receives the
    /// channel id and the whole PDU including its header, and may return replacement bytes or null
    /// to drop the PDU (see HandlePreProcessReceivedData).
    /// </summary>
    public PreProcessReceivedDataDelegate PreProcessReceivedData { get; set; }

    /// <summary>
    /// Channel ids reported as fixed by IsFixedChannel; nothing else in this class consults this
    /// set.
    /// </summary>
    private static readonly HashSet<ushort> FixedChannels = new HashSet<ushort>
      {
        4, 
        5, 
        6,
      };

    private readonly ICommunicator _communicator;
    private readonly Signalling.IDynamicChannelDispatcher _dynamicChannelDispatcher;

    private static ILogger Logger => LogManager.GetLogger<L2CapLayer>();
    private readonly IChannelReceiverMap _channelReceiverMap;

    /// <summary>
    /// Channels whose data, when no subscriber exists for them, is dropped with only a trace entry;
    /// the text is used for logging alone.
    /// </summary>
    private readonly Dictionary<ushort, string> _channelsToIgnore = new Dictionary<ushort, string>
      {
        {42, "LEAP (Low Energy Audio Protocol)"},
      };

    private bool _disposed;
    /// <summary>
    /// Holds at most one partly reassembled PDU per connection handle. An entry is created by a
    /// start fragment shorter than its length field, and removed when the PDU completes or a new
    /// start fragment arrives on the same handle.
    /// </summary>
    private readonly Dictionary<ConnectionHandle, FragmentedData> _l2CapContinuationData;

    public L2CapLayer(ICommunicator communicator, Signalling.IDynamicChannelDispatcher dynamicChannelDispatcher)
    {
      _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
      _dynamicChannelDispatcher = dynamicChannelDispatcher ?? throw new ArgumentNullException(nameof(dynamicChannelDispatcher));
      _channelReceiverMap = new ChannelReceiverMap();
      _l2CapContinuationData = new Dictionary<ConnectionHandle, FragmentedData>();

      // From this call on the communicator may call DispatchL2CAPDataAsync on this instance, so
      // every field is assigned before it.
      _communicator.SetL2CapReceiver(this);

      Logger.Debug("L2CAP Layer up and running!");
      Logger.Debug("The following L2CAP channels will be silently ignored: {0}{1}", Environment.NewLine, GetIgnoreChannels());
    }

    public bool IsChannelActive(ushort channelId)
    {
      return _channelReceiverMap.IsChannelActive(channelId);
    }

    public ushort ReserveNextAvailableChannel()
    {
      return _channelReceiverMap.ReserveNextAvailableChannel();
    }

    public void RemoveReservedChannel(ushort channelId)
    {
      _channelReceiverMap.RemoveReservedChannel(channelId);
    }

    public bool IsFixedChannel(ushort channelId)
    {
      return FixedChannels.Contains(channelId);
    }

    /// <summary>
    /// Creates a plain L2CapChannel and registers it through the internal overload, which performs
    /// the zero-id check and the overwrite logging.
    /// </summary>
    public IL2CapChannel SubscribeToChannel(ushort channelId)
    {
      var channel = new L2CapChannel(channelId, this, true);

      return SubscribeToChannel(channelId, channel);
    }

    public IL2CapChannel SubscribeToChannel(ConnectionHandle connectionHandle, ushort channelId, ushort maxSduSize, ushort maxPduSize)
    {
      // Rejects channel 0, and SDU or PDU limits below
      // L2CapLayerParameters.MinimumMaximumOctetCount, before anything is registered.
      if (channelId == 0) throw new ArgumentOutOfRangeException(nameof(channelId), "Cannot subscribe to channel 0");
      if (maxSduSize < L2CapLayerParameters.MinimumMaximumOctetCount) throw new ArgumentOutOfRangeException(nameof(maxSduSize), $"Max Sdu size must be at least {L2CapLayerParameters.MinimumMaximumOctetCount} bytes");
      if (maxPduSize < L2CapLayerParameters.MinimumMaximumOctetCount) throw new ArgumentOutOfRangeException(nameof(maxPduSize), $"MPS must be at least {L2CapLayerParameters.MinimumMaximumOctetCount} bytes");

      Logger.Debug("SubscribeToChannel: Subscribing to channel {0} ({1})", channelId, (L2CapChannels)channelId);

      // Read before subscribing so it reflects whether the id was reserved beforehand. A false
      // result from the map is then logged as an overwrite only for channels that were not
      // reserved, so filling a reservation made by ReserveNextAvailableChannel stays quiet.
      var reservedChannel = _channelReceiverMap.IsReservedChannel(channelId);

      // The new channel is handed the dynamic channel dispatcher and is returned even when the map
      // reports an overwrite.
      var l2CapSubscriber = new L2CapConnectionOrientedChannel(connectionHandle, channelId, this, maxSduSize, maxPduSize, true, _dynamicChannelDispatcher);
      if (!_channelReceiverMap.SubscribeToChannel(channelId, l2CapSubscriber) && !reservedChannel)
      {
        Logger.Warn("Overwriting L2CAP handler for channel {0} ({1})", channelId, (L2CapChannels)channelId);
      }

      return l2CapSubscriber;
    }

    public IL2CapChannel GetChannelSubscriber(ushort channelId)
    {
      Logger.Debug($"GetChannelSubscriber: Channel {channelId}");
      return _channelReceiverMap.GetSubscriber(channelId);
    }

    public void RemoveSubscription(ushort channelId, IL2CapChannel channel)
    {
      Logger.Debug("RemoveSubscription: Unsubscribing from channel {0} ({1})", channelId, (L2CapChannels)channelId);
      _channelReceiverMap.RemoveSubscription(channelId, channel);
    }

    public async Task DispatchL2CAPDataAsync(ConnectionHandle connectionHandle, long dataPacketSequenceNo, AclPacketBoundaryFlags pbFlags, byte[] data, CancellationToken cancellationToken)
    {
      if (data == null) throw new ArgumentNullException(nameof(data));

      if (Logger.IsTraceEnabled) Logger.Trace($"DispatchL2CAPData: {data.Length} bytes, pbFlags: {pbFlags}");

      // This flag test decides reassembly: a continuing fragment extends a buffered PDU, and
      // anything else is treated as the first fragment of a new PDU.
      if (pbFlags.HasFlag(AclPacketBoundaryFlags.ContinuingFragment))
      {
        await HandleContinuationPacketAsync(connectionHandle, dataPacketSequenceNo, data, cancellationToken).ConfigureAwait(false);
      }
      else
      {
        await HandleStartPacketAsync(connectionHandle, dataPacketSequenceNo, data, cancellationToken).ConfigureAwait(false);
      }
    }

    public void SendData(ConnectionHandle connectionHandle, ushort channelId, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1)
    {
      if (data == null) throw new ArgumentNullException(nameof(data));
      if (Logger.IsTraceEnabled) Logger.Trace("SendData(Connection Handle: {0}, ChannelId: {1}, data: {2}, Ack: {3})", connectionHandle, channelId, LoggingHelpers.DebugBufferToString(data), signalSendAckIl2CapEvent != null ? "Yes" : "No");

      // No splitting happens here; the whole PDU goes to the communicator in one call, with the
      // ack event and ownsEvent passed on unchanged.
      var packetToSend = CreatePacketWithHeader(channelId, data);

      _communicator.SendData(connectionHandle, packetToSend, signalSendAckIl2CapEvent, ownsEvent);
    }

    public async Task SendDataAsync(ConnectionHandle connectionHandle, ushort channelId, byte[] data, IL2CapEvent signalSendAckIl2CapEvent, bool ownsEvent, int customPduSize = -1)
    {
      if (data == null) throw new ArgumentNullException(nameof(data));
      if (Logger.IsDebugEnabled) Logger.Debug("SendDataAsync(Connection Handle: {0}, ChannelId: {1}, data: {2}, Ack: {3})", connectionHandle, channelId, LoggingHelpers.DebugBufferToString(data), signalSendAckIl2CapEvent != null ? "Yes" : "No");

      var packetToSend = CreatePacketWithHeader(channelId, data);

      // Same framing as SendData, but awaits the communicator's asynchronous send.
      await _communicator.SendDataAsync(connectionHandle, packetToSend, signalSendAckIl2CapEvent, ownsEvent).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared registration path: it throws on a null channel or on id 0, and returns the same
    /// channel instance it was given.
    /// </summary>
    internal IL2CapChannel SubscribeToChannel(ushort channelId, IL2CapChannel channel)
    {
      if (channel == null) throw new ArgumentNullException(nameof(channel));
      if (channelId == 0) throw new ArgumentOutOfRangeException(nameof(channelId), "Cannot subscribe to channel 0");

      Logger.Debug("SubscribeToChannel: Subscribing to channel {0} ({1})", channelId, (L2CapChannels)channelId);

      // Read before subscribing, for the same reason as in the public overload, so filling a
      // reservation does not log an overwrite.
      var reservedChannel = _channelReceiverMap.IsReservedChannel(channelId);

      if (!_channelReceiverMap.SubscribeToChannel(channelId, channel) && !reservedChannel)
      {
        Logger.Warn("Overwriting L2CAP handler for channel {0} ({1})", channelId, (L2CapChannels)channelId);
      }

      return channel;
    }

    /// <summary>
    /// Builds the basic L2CAP frame: the payload length and then the channel id, each as two
    /// little-endian bytes, followed by the payload. For 300 bytes on channel 0x0040 the header is
    /// 2C 01 40 00. Only the low 16 bits of the length are written.
    /// </summary>
    private static byte[] CreatePacketWithHeader(ushort channelId, byte[] data)
    {
      var dataLen = data.Length;
      var packetToSend = new byte[dataLen + 4];// Data + 4 for header

      packetToSend[0] = (byte)(dataLen & 0xFF);
      packetToSend[1] = (byte)(dataLen >> 8);
      packetToSend[2] = (byte)(channelId & 0xFF);
      packetToSend[3] = (byte)(channelId >> 8);

      Array.Copy(data, 0, packetToSend, 4, dataLen);
      return packetToSend;
    }

    private async Task HandleStartPacketAsync(ConnectionHandle connectionHandle, long dataPacketSequenceNo, byte[] data, CancellationToken cancellationToken)
    {
      // A start fragment must hold at least the 4-byte header; shorter data is dropped and the
      // reassembly state is left untouched.
      if (data.Length < 4)
      {
        Logger.Error("Invalid L2CAP data received. Skipping!");
        return; 
      }

      var length = BitConverter.ToUInt16(data, 0);
      var channelId = BitConverter.ToUInt16(data, 2);

      if (Logger.IsTraceEnabled) Logger.Trace($"L2CAP header: L2CAP Channel Id: {channelId,-3}, Length: {length}", length, channelId);

      // A new start fragment means the previous PDU on this handle will not be continued, so its
      // partial buffer is discarded rather than mixed with the new data.
      if (_l2CapContinuationData.ContainsKey(connectionHandle))
      {
        Logger.Error("L2CAP Start-packet received when Continuation-Packet was expected for Connection Handle: {0}. Removing old one!", connectionHandle);
        _l2CapContinuationData.Remove(connectionHandle);
      }

      // Example: 10 bytes with length field 6 gives 6 <= 6, a complete PDU whose longestFragment
      // is its own 10 bytes. With length field 20, a 24-byte buffer is started and 14 more bytes
      // are awaited. A fragment carrying more bytes than its length field also takes this branch
      // and is then dropped by the exact length check in FullPacketReceivedAsync.
      if (length <= data.Length - 4)
      {
        await FullPacketReceivedAsync(connectionHandle, dataPacketSequenceNo, data, data.Length, cancellationToken).ConfigureAwait(false);
      }
      else
      {
        if (Logger.IsTraceEnabled) Logger.Trace("Received first L2CAP packet for Connection Handle: {0}. Total Length: {1}. First part length: {2}", connectionHandle, length, data.Length);

        // The buffer covers header plus payload, and the first fragment is copied in with its
        // header. AddData returning true here, meaning complete after the first fragment, is
        // reported as an error and throws.
        var fragmentedData = new FragmentedData(length + 4);
        _l2CapContinuationData[connectionHandle] = fragmentedData;

        if (fragmentedData.AddData(data))
        {
          Logger.Warn("L2CAP buffer Length mismatch");
          throw new InvalidOperationException("Length mismatch - should never happened!");
        }
      }
    }

    private async Task HandleContinuationPacketAsync(ConnectionHandle connectionHandle, long dataPacketSequenceNo, byte[] data, CancellationToken cancellationToken)
    {
      // A continuation with no pending start fragment on this handle is dropped.
      if (!_l2CapContinuationData.TryGetValue(connectionHandle, out var fragmentedData))
      {
        Logger.Error("Received a unexpected continuation packet for Connection Handle: {0}. Skipping!", connectionHandle);
        return;
      }

      if (Logger.IsTraceEnabled) Logger.Trace("Buffering data for Connection Handle: {0}. Data Length: {1}", connectionHandle, data.Length);


      // AddData returns true once the PDU is complete. The entry is removed before dispatching, so
      // a start fragment arriving during the await begins a fresh PDU.
      // FragmentedData.LongestFragment is passed where a single-fragment PDU passes its own
      // length.
      if (fragmentedData.AddData(data))
      {
        if (Logger.IsTraceEnabled) Logger.Trace("Received final data packet for Connection Handle: {0}. Total Length: {1}", connectionHandle, fragmentedData.Buffer.Length);

        _l2CapContinuationData.Remove(connectionHandle);
        await FullPacketReceivedAsync(connectionHandle, dataPacketSequenceNo, fragmentedData.Buffer, fragmentedData.LongestFragment, cancellationToken).ConfigureAwait(false);
      }
    }

    private async Task FullPacketReceivedAsync(ConnectionHandle connectionHandle, long dataPacketSequenceNo, byte[] data, int longestFragment, CancellationToken cancellationToken)
    {
      // Requires the length field to equal the payload length exactly; PDUs with missing or extra
      // bytes are dropped.
      var length = BitConverter.ToUInt16(data, 0);

      var lengthFieldsLen = data.Length - 4;

      if (length != lengthFieldsLen)
      {
        Logger.Error("L2CAP PDU Length mismatch! Length field: {0}, Expected length: {1}", length, lengthFieldsLen);
        return;
      }

      var channelId = BitConverter.ToUInt16(data, 2);

      // Channel 0 is only logged; the PDU still goes through preprocessing and routing.
      if (channelId == 0)
      {
        Logger.Warn("Received L2CAP data invalid channel 0 (full package " + data.ToHexString(false) + ")");
      }

      // The delegate is copied to a local, so a concurrent change of the property cannot switch
      // handlers between the null check and the call.
      var preProcessReceivedData = PreProcessReceivedData;
      if (preProcessReceivedData != null)
      {
        data = HandlePreProcessReceivedData(ref length, ref channelId, data, preProcessReceivedData);
        if (data == null)
        {
          Logger.Info("Received L2CAP data was rejected by PreprocessReceivedData handler!");
          return;
        }
      }

      // The subscriber is cast to L2CapChannel, and a subscriber of another type counts as absent,
      // sending the PDU to the fallbacks below. The 4 passed on is the offset of the payload after
      // the header.
      var channel = _channelReceiverMap.GetSubscriber(channelId) as L2CapChannel;
      if (channel != null)
      {
        if (Logger.IsDebugEnabled) Logger.Debug($"Dispatching L2CAP Data for channel '{(L2CapChannels)channelId}' (0x{channelId}) [{data.Length} bytes] : {data.ToHexString(false)}");
        await channel.DataReceivedAsync(data, longestFragment, connectionHandle, dataPacketSequenceNo, 4, cancellationToken).ConfigureAwait(false);
      }
      else if (!_channelsToIgnore.ContainsKey(channelId))
      {
        // The dispatcher takes data only for connection and channel pairs it holds a queue for.
        // Other unconfigured channels are dropped, with a log entry when warnings are enabled.
        if (_dynamicChannelDispatcher.IsReservedChannel(connectionHandle, channelId))
        {
          if (Logger.IsDebugEnabled) Logger.Debug($"Received data for queuing channel. Connection Handle: {connectionHandle}, Channel Id: {channelId}");
          await _dynamicChannelDispatcher.DispatchChannelDataAsync(connectionHandle, channelId, dataPacketSequenceNo, 4, data, longestFragment, cancellationToken).ConfigureAwait(false);
        }
        else if (Logger.IsWarnEnabled)
        {
          Logger.Warn("L2CAP data received channel not configured. Connection Handle: {0}, Channel Id: {1}, Data: {2}", connectionHandle, channelId, LoggingHelpers.DebugBufferToString(data));
        }
      }
      else if (Logger.IsTraceEnabled)
      {
        Logger.Trace($"L2CAP data for ignore-channel '{_channelsToIgnore[channelId]}' ({channelId}) received. Ignoring!");
      }
    }

    private static byte[] HandlePreProcessReceivedData(ref ushort length, ref ushort channelId, byte[] data, PreProcessReceivedDataDelegate preProcessor)
    {
      // The original bytes are copied first because the preprocessor receives the same array and
      // may change it in place. The copy is what is returned when the preprocessor's output is
      // unusable.
      var originalPacket = data.ToArray();

      data = preProcessor(channelId, data);
      // Null from the preprocessor is passed up as a rejection, and the caller drops the PDU.
      if (data == null) return null;

      if (Logger.IsInfoEnabled) Logger.Info("Received modified data from PreprocessReceivedData handler. New data: " + data.ToHexString(false));

      // Replacement data must pass the same checks as received data: a header present and an exact
      // length field. Otherwise the original PDU is used and length and channelId keep their old
      // values.
      if (data.Length < 4)
      {
        if (Logger.IsErrorEnabled) Logger.Error("PreprocessReceivedData returned bad data (too short): " + data.ToHexString(false) + ". Skipping!");
        return originalPacket;
      }

      var newLength = BitConverter.ToUInt16(data, 0);
      var lengthFieldsLen = data.Length - 4;

      if (newLength != lengthFieldsLen)
      {

        Logger.Error("L2CAP PDU Length mismatch! Length field: {0}, Expected length: {1}. Skipping!", newLength, lengthFieldsLen);
        return originalPacket;
      }

      // Only accepted replacement data updates the caller's length and channel id, so routing
      // follows the channel written in the new header.
      length = newLength;
      channelId = BitConverter.ToUInt16(data, 2);

      if (channelId == 0 && Logger.IsWarnEnabled)
      {
        Logger.Warn("Received (from PreprocessReceivedData) L2CAP data invalid channel 0 (full package " + data.ToHexString(false) + ")");
      }

      return data;
    }

    private string GetIgnoreChannels()
    {
      var sb = new StringBuilder();
      foreach (var kvp in _channelsToIgnore)
      {
        sb.AppendFormat("\t{0,4}  '{1}'{2}", kvp.Key, kvp.Value, Environment.NewLine);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Dispose only sets the flag and logs once; repeated calls return early.
    /// </summary>
    public void Dispose()
    {
      if (_disposed) return;
      _disposed = true;
      Logger.Debug("L2CAP Layer stopped");
    }
  }
}
