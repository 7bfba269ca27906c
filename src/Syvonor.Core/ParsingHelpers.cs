/*
 * Converts between strings and UTF-8 bytes. When reading, it stops at the first zero byte, as with
 * a null-terminated field.
 */
namespace Syvonor.Core;

using System;
using System.Runtime.CompilerServices;
using System.Text;

public class ParsingHelpers
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ParseBtUtf8String(byte[] value)
                {                
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Bytes after the first zero are ignored, and with no zero the whole array is decoded. For
        // example, {0x41,0x42,0,0x43} gives "AB".
        var idxZero = Array.FindIndex(value, c => c == 0);
        if (idxZero >= 0)
        {
            return Encoding.UTF8.GetString(value, 0, idxZero);
        } 
        else
        {
            return Encoding.UTF8.GetString(value);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte[] ConvertUtf8StringToBytes(string str)
                {
        if (str == null)
        {
            throw new ArgumentNullException(nameof(str));
        }

        return Encoding.UTF8.GetBytes(str);
    }
}
