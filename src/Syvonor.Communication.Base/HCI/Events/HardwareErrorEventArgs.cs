using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Events
{
    [ExcludeFromCodeCoverage]
   public class HardwareErrorEventArgs : HciEventArgs
   {
      /// <summary>
      /// Gets the hardware error code.
      /// </summary>
      public byte HardwareErrorCode { get; }

      /// <summary>
      /// Initializes a new instance of the <see cref="HardwareErrorEventArgs" /> class.
      /// </summary>
      /// <param name="hardwareErrorCode">The hardware error code.</param>
      /// <param name="packetInfo">The packet info <see cref="IncomingPacketInfo" />.</param>
      public HardwareErrorEventArgs(byte hardwareErrorCode, IncomingPacketInfo packetInfo) : base(packetInfo)
      {
         HardwareErrorCode = hardwareErrorCode;
      }

      public override string ToString()
      {
         // The code is printed in decimal.
         return string.Format("{0} HardwareErrorCode: {1}", PacketInfoString, HardwareErrorCode);
      }
   }
}
