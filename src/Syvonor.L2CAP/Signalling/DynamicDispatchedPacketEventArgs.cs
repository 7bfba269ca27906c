/*
 * Carries one queued packet to OnPacketDispatch handlers, with a Handled flag that stops later
 * handlers from receiving it.
 */
using System;

namespace Syvonor.L2CAP.Signalling
{
  public class DynamicDispatchedPacketEventArgs : EventArgs
  {
    public QueuedPackage Packet { get; }
    public bool Handled { get; set; }

    public DynamicDispatchedPacketEventArgs(QueuedPackage packet)
    {
      Packet = packet ?? throw new ArgumentNullException(nameof(packet));
    }

    /// <summary>
    /// True when the packet belongs to the given connection handle and channel.
    /// </summary>
    public bool MatchChannel(Core.Domain.ConnectionHandle connectionHandle, ushort channelId)
    {
      return connectionHandle == Packet.ConnectionHandle && channelId == Packet.ChannelId;
    }

    public override string ToString()
    {
      return $"{nameof(Packet)}: {Packet}, {nameof(Handled)}: {Handled}";
    }
  }
}
