using System;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.CPD.Helpers
{
	/// <summary>
	/// Helpers for validating arguments to public functions in public API - helps log readable argument errors
	/// </summary>
	public static class ValidationHelpers
    {
        public static void CheckValidIrk(byte[] irk)
        {
            if (irk == null)
            {
                throw new ArgumentNullException(nameof(irk));
            }

            // IRK must be exactly 16 bytes.
            if (irk.Length != 16)
            {
                throw new ArgumentException("Must be 16 bytes", nameof(irk));
            }

            // An all-zero key is rejected as well as a wrong length.
            if (irk.All(c => c == 0))
            {
                throw new ArgumentException("IRK cannot be all-zero's", nameof(irk));
            }
        }
    }
}
