/*
 * Event argument types for the device layer: a peer security request that a handler answers
 * through a settable flag, an SMP error tied to a connection handle, and USB disconnect and resume
 * notifications.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Syvonor.Communication;
using Syvonor.Core.Domain;

namespace Syvonor.CPD.Device
{
   public class SecurityRequestEventArgs: EventArgs
   {
      /// <summary>
      /// A handler sets this to true to take over bonding; if it stays false, SecurityManager
      /// replies with Pairing Failed.
      /// </summary>
      public bool IsPairingSupported { get; set; }
      public SecurityCapabilities AuthReq { get; }
      public IBleDevice Device { get; }

      public SecurityRequestEventArgs(SecurityCapabilities capabilities, bool isPairingSupported, IBleDevice device)
      {
         AuthReq = capabilities;
         IsPairingSupported = isPairingSupported;
         // A null device throws, which ToString relies on when it reads Device.Address.
         Device = device ?? throw new ArgumentNullException(nameof(device));
      }

      [ExcludeFromCodeCoverage]
      public override string ToString()
      {
         return $"IsParingSupported: {IsPairingSupported}, AuthReq: {AuthReq} (device: {Device.Address})";
      }
   }

   [ExcludeFromCodeCoverage]
   public class SmpErrorEventArgs: EventArgs
   {
      public Communication.Base.SMP.SmpErrorCode ErrorCode { get; }
      /// <summary>
      /// Identifies the connection the SMP error was reported on.
      /// </summary>
      public ConnectionHandle ConnectionHandle { get; }

      public SmpErrorEventArgs(ConnectionHandle handle, Communication.Base.SMP.SmpErrorCode error)
      {
         ConnectionHandle = handle;
         ErrorCode = error;
      }

      [ExcludeFromCodeCoverage]
      public override string ToString()
      {
         return $"ConnectionHandle: {ConnectionHandle} Error {ErrorCode}";
      }
   }

   [ExcludeFromCodeCoverage]
   public class USBDisconnectEventArgs: EventArgs
   {
      public UsbDisconnectReason Reason { get; }

      public USBDisconnectEventArgs(UsbDisconnectReason reason)
      {
         Reason = reason;
      }

      public override string ToString()
      {
         return $"Reason: {Reason}";
      }
   }

   [ExcludeFromCodeCoverage]
   public class USBResumeEventArgs: EventArgs { }
}
