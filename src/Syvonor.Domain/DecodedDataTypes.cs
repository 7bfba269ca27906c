using System;
using System.Collections.Generic;
using System.Linq;
using Syvonor.Domain.DataTypes;

namespace Syvonor.Domain
{
    /// <summary>
    /// The data types decoded from advertising data, grouped by their Name; each group keeps the
    /// order the fields arrived in.
    /// </summary>
    public class DecodedDataTypes
    {
        private readonly Dictionary<string, BaseDataType[]> _items;

        /// <summary>
        /// Copies the groups, so later changes to the source do not reach this object.
        /// </summary>
        public DecodedDataTypes(IEnumerable<KeyValuePair<string, BaseDataType[]>> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            _items = items.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public IReadOnlyDictionary<string, BaseDataType[]> Items => _items;

        /// <summary>
        /// Joins two sets of groups: a group present in both gets the first set's fields followed
        /// by the second set's.
        /// </summary>
        public static IReadOnlyDictionary<string, BaseDataType[]> MergeDataTypes(
            IReadOnlyDictionary<string, BaseDataType[]> first,
            IReadOnlyDictionary<string, BaseDataType[]> second)
        {
            if (first == null)
            {
                throw new ArgumentNullException(nameof(first));
            }

            if (second == null)
            {
                throw new ArgumentNullException(nameof(second));
            }

            var merged = first.ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var kv in second)
            {
                merged[kv.Key] = merged.TryGetValue(kv.Key, out var existing) ? existing.Concat(kv.Value).ToArray() : kv.Value;
            }

            return merged;
        }

        /// <summary>
        /// The last field of type T, or null.
        /// </summary>
        public T GetLastOrDefault<T>() where T : BaseDataType
        {
            return _items.Values.SelectMany(v => v).OfType<T>().LastOrDefault();
        }

        /// <summary>
        /// Replaces every field of type T with dataType.
        /// </summary>
        public void ReplaceType<T>(T dataType) where T : BaseDataType
        {
            if (dataType == null)
            {
                throw new ArgumentNullException(nameof(dataType));
            }

            foreach (var key in _items.Keys.ToList())
            {
                var rest = _items[key].Where(t => !(t is T)).ToArray();
                if (rest.Length == 0)
                {
                    _items.Remove(key);
                }
                else
                {
                    _items[key] = rest;
                }
            }

            _items[dataType.Name] = new BaseDataType[] { dataType };
        }

        /// <summary>
        /// The advertised name: the complete local name, else the shortened one, else null.
        /// </summary>
        public string GetUnconnectedName()
        {
            return GetLastOrDefault<CompleteLocalNameDataType>()?.LocalName
                   ?? GetLastOrDefault<ShortenedLocalNameDataType>()?.LocalName;
        }
    }
}
