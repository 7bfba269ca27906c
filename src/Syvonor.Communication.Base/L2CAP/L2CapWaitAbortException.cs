/*
 * Declares an HciException subtype that adds no members, so callers can catch it apart from other
 * HCI errors; each constructor forwards to the base.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;

namespace Syvonor.Communication.Base.L2CAP
{
   [Serializable]
   public class L2CapWaitAbortException : HciException
   {
      #region constructors

      public L2CapWaitAbortException()
      {
      }

      public L2CapWaitAbortException(string message)
         : base(message)
      {
      }

      public L2CapWaitAbortException(string message, Exception inner)
         : base(message, inner)
      {
      }

      /// <summary>
      /// A lone string argument binds to the message overload, not this one, so SafeStringFormat
      /// runs only when format arguments follow.
      /// </summary>
      public L2CapWaitAbortException(string format, params object[] args)
         : base(ExceptionHelpers.SafeStringFormat(format, args))
      {
      }

      protected L2CapWaitAbortException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }

      #endregion
   }
}
