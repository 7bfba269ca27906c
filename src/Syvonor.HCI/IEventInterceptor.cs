/*
 * Abstract hook that answers, for each HCI event or LE meta event and its payload, whether the
 * event is allowed.
 */
using Syvonor.Communication.Base.HCI;

namespace Syvonor.HCI
{
   public abstract class IEventInterceptor
   {
      public abstract bool AllowHciEvent(HciEvent eventCode, byte[] data);
      public abstract bool AllowHciLeMetaEvent(HciLeMetaEvent metaEventCode, byte[] data);
   }
}
