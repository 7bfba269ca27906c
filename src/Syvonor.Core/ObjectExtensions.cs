using System;

namespace Syvonor.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Returns value, or throws ArgumentNullException naming paramName when it is null. Meant
        /// for constructor assignments: _x = x.ThrowIfNull(nameof(x)).
        /// </summary>
        public static T ThrowIfNull<T>(this T value, string paramName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }

            return value;
        }
    }
}
