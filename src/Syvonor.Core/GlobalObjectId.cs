using System.Runtime.CompilerServices;
using System.Threading;

namespace Syvonor.Core
{
    /// <summary>
    /// Process-wide ids for objects, used to tell instances apart in lifetime logs. An object
    /// keeps its id for as long as it lives.
    /// </summary>
    public static class GlobalObjectId
    {
        private static readonly ConditionalWeakTable<object, object> Ids = new ConditionalWeakTable<object, object>();
        private static long _lastId;

        public static long GetObjectId(object obj)
        {
            return (long)Ids.GetValue(obj, _ => Interlocked.Increment(ref _lastId));
        }
    }
}
