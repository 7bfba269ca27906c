using System;

namespace Syvonor.Core
{
    public static class HashHelpers
    {
        /// <summary>
        /// Hash of the contents, so two arrays holding the same bytes hash alike.
        /// </summary>
        public static int ComputeHash(this byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            unchecked
            {
                var hash = 17;
                foreach (var b in data)
                {
                    hash = hash * 31 + b;
                }

                return hash;
            }
        }
    }
}
