/*
 * Formats a dictionary as {key=value,...} for debugging; an empty dictionary gives "{}", and pairs
 * appear in the dictionary's enumeration order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syvonor.GATT.Server
{
    public static class DictionaryExtensions
    {
        public static string ToDebugString<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return "{" + string.Join(",", dictionary.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
        }
    }
}
