/*
 * Produces hex dumps of byte data only when this class's logger has debug output enabled;
 * otherwise it returns the fixed placeholder NoDebugDefaultValue, so formatting is skipped when
 * debug is off. The logger is stored in and read from LogManager under this type, and SetLogger
 * replaces it.
 */
namespace Syvonor.Core;

using System;
using System.Collections.Generic;
using Logging;

public static class StringDebugLogExtensions
{
    public const string NoDebugDefaultValue = "<..>";

    private static ILogger _logger
    {
        set => LogManager.SetLogger(typeof(StringDebugLogExtensions), value);
        get => LogManager.GetLogger(typeof(StringDebugLogExtensions));
    }

    public static void SetLogger(ILogger logger)
            {
                _logger = logger;
            }

    public static string ToDebugHexString(this byte[] data)
            {
         // The null check runs only in the debug branch, so with debug off a null argument still
         // yields the placeholder instead of throwing.
         if (_logger.IsDebugEnabled)
         {
            if(data == null)
                {
                    throw new ArgumentNullException(nameof(data));
                }

            return data.ToHexString();
         }
         else
         {
             return NoDebugDefaultValue;
         }
    }

    public static string ToDebugHexString(this IEnumerable<byte> data)
        {
            if (_logger.IsDebugEnabled)
            {
                if (data == null)
                {
                    throw new ArgumentNullException(nameof(data));
                }

                // Delegates to ToHexString, which renders each byte as two uppercase hex digits
                // inside brackets.
                return data.ToHexString();
            }
            else
            {
                return NoDebugDefaultValue;
            }
        }

    public static string ToDebugHexString(this IReadOnlyCollection<byte> data)
        {
            if (_logger.IsDebugEnabled)
            {
                if(data == null)
                {
                throw new ArgumentNullException(nameof(data));
            }

            return data.ToHexString();
    }
            else
            {
             return NoDebugDefaultValue;
            }
        }
}
