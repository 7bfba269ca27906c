using System;
using System.Collections.Generic;
using System.Reflection;

namespace Syvonor.Core
{
    public static class DictionaryHelpers
    {
        /// <summary>
        /// Maps each value of TEnum to its member name passed through nameTransform. Members are
        /// taken in declaration order and an alias (a later member with an earlier member's value)
        /// is skipped, so a value keeps the name of the member declared first.
        /// </summary>
        public static Dictionary<TEnum, string> CreateDictionaryFromEnum<TEnum>(Func<string, string> nameTransform) where TEnum : struct, Enum
        {
            if (nameTransform == null)
            {
                throw new ArgumentNullException(nameof(nameTransform));
            }

            var result = new Dictionary<TEnum, string>();
            foreach (var field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var value = (TEnum)field.GetValue(null);
                if (!result.ContainsKey(value))
                {
                    result.Add(value, nameTransform(field.Name));
                }
            }

            return result;
        }
    }
}
