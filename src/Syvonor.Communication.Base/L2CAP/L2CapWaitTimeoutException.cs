/*
 * Declares a second HciException subtype with the same constructor set, so callers can tell this
 * case apart from the abort exception and from other HCI errors.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;

namespace Syvonor.Communication.Base.L2CAP
{
   [Serializable]
   public class L2CapWaitTimeoutException : HciException
   {
      #region constructors

      public L2CapWaitTimeoutException()
      {
      }

      public L2CapWaitTimeoutException(string message)
         : base(message)
      {
      }

      public L2CapWaitTimeoutException(string message, Exception inner)
         : base(message, inner)
      {
      }

      public L2CapWaitTimeoutException(string format, params object[] args)
         : base(ExceptionHelpers.SafeStringFormat(format, args))
      {
      }

      /// <summary>
      /// Serialization constructor required by the [Serializable] pattern; the class has no extra
      /// fields, so the base restores all state.
      /// </summary>
      protected L2CapWaitTimeoutException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }

      #endregion
   }
}
