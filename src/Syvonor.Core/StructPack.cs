/*
 * Converts between objects and byte layouts described by one small format language. Both
 * directions first run the format through Parse, which turns it into Field records: a code, a
 * count, an r flag and, for x, an optional nested group. Pack spreads its arguments, turns each
 * into bytes according to its field's code, and checks that fields and arguments match one for
 * one. Unpack drives a Reader whose data cursor and type-list cursor only move forward through
 * nested groups. It then hands the collected values to Construct, which picks a constructor by
 * parameter count and runtime type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Syvonor.Core
{
    /// <summary>
    /// Packs values into bytes and unpacks bytes into objects by a format string.
    /// <para>
    /// Fields, all multi-byte numbers little-endian:
    /// B byte, H 16 bits, I 32 bits, L 64 bits;
    /// b bytes, h array of 16-bit values, s ASCII text: a count before them fixes the length
    /// ("6b" is six bytes), without one they take the rest of the data (unpack) or the whole
    /// argument (pack);
    /// r reverses the bytes of the next field ("r6b" for a Bluetooth address, "rH" for a
    /// big-endian 16-bit value);
    /// x (unpack only) the next type of the type list: "x(...)" builds it through the constructor
    /// taking the values of the grouped fields, a bare x reads an enum of its underlying size.
    /// </para>
    /// <para>
    /// A count before any other field repeats it ("3B" is "BBB"). Spaces are ignored.
    /// </para>
    /// <para>
    /// Pack takes one argument per field, converted through IConvertible (enums, handles and
    /// opcodes included); an argument that is a sequence of byte sequences is spread over as many
    /// fields. Unpack builds the target type through the constructor whose parameters take the
    /// unpacked values in order (B byte, H ushort, I uint, L ulong, b byte[], h ushort[], s
    /// string, x the built object); it throws MissingMethodException when there is none, and a
    /// constructor's own exception arrives wrapped in a TargetInvocationException.
    /// </para>
    /// </summary>
    public static class StructPack
    {
        /// <summary>
        /// Invariant culture keeps conversions independent of the current locale, for example
        /// Convert.ToByte("12") and Convert.ToString of a number passed to an s field.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        #region Pack

        public static byte[] Pack(string format, params object[] args)
        {
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // Arguments are spread before the count check, so a byte[][] holding two UUIDs counts
            // as two arguments for "16b16b". A plain byte[] is not nested and stays one argument.
            var values = SpreadArguments(args);
            var fields = Parse(format);
            var output = new List<byte>();
            var argIndex = 0;

            foreach (var field in fields)
            {
                // Rejected before any argument is consumed, since x only describes how Unpack
                // builds objects.
                if (field.Code == 'x')
                {
                    throw new FormatException($"'x' cannot be packed (format \"{format}\")");
                }

                var repeat = field.IsArray ? 1 : field.Count;
                for (var i = 0; i < repeat; i++)
                {
                    if (argIndex >= values.Count)
                    {
                        throw new ArgumentException($"Format \"{format}\" needs more than the {values.Count} arguments given", nameof(args));
                    }

                    var bytes = PackField(field, values[argIndex], argIndex);
                    // The reversal is applied to each repetition separately. "r2H" swaps the bytes
                    // inside each 16-bit value but keeps the two values in order; for b, h and s
                    // the whole packed argument is reversed.
                    if (field.Reverse)
                    {
                        Array.Reverse(bytes);
                    }

                    output.AddRange(bytes);
                    argIndex++;
                }
            }

            // Surplus arguments are an error too: Pack("B", 1, 2) packs the first byte and then
            // throws here.
            if (argIndex != values.Count)
            {
                throw new ArgumentException($"Format \"{format}\" takes {argIndex} arguments, but {values.Count} were given", nameof(args));
            }

            return output.ToArray();
        }

        /// <summary>
        /// Pack with arguments of one type, e.g. Pack&lt;ushort&gt;("B H", opcode, mtu).
        /// </summary>
        public static byte[] Pack<T>(string format, T arg, params T[] args)
        {
            // When the caller passes null for args, only arg is packed, so Pack<T>(f, x, null)
            // acts like Pack(f, x).
            var all = new object[1 + (args?.Length ?? 0)];
            all[0] = arg;
            args?.CopyTo(all, 1);
            return Pack(format, all);
        }

        /// <summary>
        /// An argument that is a sequence of byte sequences (e.g. one byte array per UUID) stands
        /// for one argument per element.
        /// </summary>
        private static List<object> SpreadArguments(object[] args)
        {
            var values = new List<object>(args.Length);
            foreach (var arg in args)
            {
                // IEnumerable<T> is covariant, so byte[][] and List<byte[]> both match here,
                // because byte[] is a reference type that implements IEnumerable<byte>.
                if (arg is IEnumerable<IEnumerable<byte>> sequences)
                {
                    values.AddRange(sequences);
                }
                else
                {
                    values.Add(arg);
                }
            }

            return values;
        }

        private static byte[] PackField(Field field, object value, int argIndex)
        {
            if (value == null)
            {
                // The exception names "args", the public parameter, because value is one element
                // of the spread list.
                throw new ArgumentNullException("args", $"Argument {argIndex} is null");
            }

            switch (field.Code)
            {
                case 'B':
                    // Convert throws OverflowException when the value does not fit, e.g. 300 for
                    // B. Enums and IConvertible types such as ConnectionHandle convert through
                    // their numeric value.
                    return new[] { Convert.ToByte(value, Invariant) };
                case 'H':
                    return BitConverter.GetBytes(Convert.ToUInt16(value, Invariant));
                case 'I':
                    return BitConverter.GetBytes(Convert.ToUInt32(value, Invariant));
                case 'L':
                    return BitConverter.GetBytes(Convert.ToUInt64(value, Invariant));
                case 'b':
                    return CheckLength(field, ToBytes(value, argIndex), argIndex);
                case 'h':
                    // Each value becomes two bytes and the results are joined. With elementSize 2,
                    // "3h" with {1, 2, 3} expects exactly 6 bytes.
                    return CheckLength(field, ToUInt16s(value, argIndex).SelectMany(BitConverter.GetBytes).ToArray(), argIndex, 2);
                case 's':
                    // Encoding.ASCII replaces characters above 0x7F with '?', so the byte length
                    // equals the string length. A non-string argument is formatted first, so 42
                    // packs as the two characters "42".
                    return CheckLength(field, Encoding.ASCII.GetBytes(Convert.ToString(value, Invariant)), argIndex);
                default:
                    throw new FormatException($"Unknown format character '{field.Code}'");
            }
        }

        private static byte[] ToBytes(object value, int argIndex)
        {
            switch (value)
            {
                case byte[] array:
                    // The clone lets a later Array.Reverse for an r field work on a private array
                    // instead of the caller's.
                    return (byte[])array.Clone();
                case IEnumerable<byte> sequence:
                    return sequence.ToArray();
                default:
                    throw new ArgumentException($"Argument {argIndex} ({value.GetType().Name}) is no byte sequence", "args");
            }
        }

        private static IEnumerable<ushort> ToUInt16s(object value, int argIndex)
        {
            // Strings are excluded because they enumerate as chars, which Convert.ToUInt16 would
            // accept and pack as code points.
            if (value is IEnumerable sequence && !(value is string))
            {
                return sequence.Cast<object>().Select(v => Convert.ToUInt16(v, Invariant)).ToArray();
            }

            throw new ArgumentException($"Argument {argIndex} ({value.GetType().Name}) is no sequence of 16-bit values", "args");
        }

        private static byte[] CheckLength(Field field, byte[] bytes, int argIndex, int elementSize = 1)
        {
            // Only fields with an explicit count are checked; an uncounted b, h or s accepts any
            // length. The message divides by elementSize to report elements rather than bytes.
            if (field.HasCount && bytes.Length != field.Count * elementSize)
            {
                throw new ArgumentException($"Argument {argIndex} has {bytes.Length / elementSize} elements, the format asks for {field.Count}", "args");
            }

            return bytes;
        }

        #endregion

        #region Unpack

        /// <summary>
        /// Unpacks data from index by format and builds a T from the values; types lists the types
        /// of the x fields in the order they appear.
        /// </summary>
        public static T Unpack<T>(string format, byte[] data, int index = 0, params Type[] types)
        {
            return (T)Unpack(typeof(T), format, data, index, types);
        }

        public static object Unpack(Type type, string format, byte[] data)
        {
            return Unpack(type, format, data, 0, Type.EmptyTypes);
        }

        private static object Unpack(Type type, string format, byte[] data, int index, Type[] types)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // An index equal to data.Length is allowed, so the only fields that can still succeed
            // are those reading zero bytes, such as an uncounted b, which yields an empty array.
            if (index < 0 || index > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // A null types list becomes empty, so an x field ends in the "more x fields" error and
            // not a null dereference.
            var reader = new Reader(data, index, types ?? Type.EmptyTypes, format);
            var values = reader.ReadFields(Parse(format));
            return Construct(type, values);
        }

        private static object Construct(Type type, IReadOnlyList<object> values)
        {
            // Public constructors are tried before non-public ones, so a public match wins; within
            // each group the order is the one reflection returns.
            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public)
                .Concat(type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic));

            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                // IsInstanceOfType does no numeric widening: an unpacked H is a boxed ushort and
                // matches a ushort or object parameter, but not an int. "B H" therefore needs a
                // (byte, ushort) constructor.
                if (parameters.Length == values.Count &&
                    parameters.Select((p, i) => p.ParameterType.IsInstanceOfType(values[i])).All(match => match))
                {
                    return constructor.Invoke(values.ToArray());
                }
            }

            // Every value read is non-null, so GetType() is safe to call in this message.
            throw new MissingMethodException(
                $"{type.FullName} has no constructor taking ({string.Join(", ", values.Select(v => v.GetType().Name))})");
        }

        /// <summary>
        /// The cursors are shared by all nesting levels, so x types are consumed in pre-order. For
        /// "x(B x) x" the outer x takes types[0], the inner one types[1] and the last one types[2].
        /// </summary>
        private class Reader
        {
            private readonly byte[] _data;
            private readonly Type[] _types;
            private readonly string _format;
            private int _index;
            private int _typeIndex;

            public Reader(byte[] data, int index, Type[] types, string format)
            {
                _data = data;
                _index = index;
                _types = types;
                _format = format;
            }

            public List<object> ReadFields(IEnumerable<Field> fields)
            {
                var values = new List<object>();
                foreach (var field in fields)
                {
                    var repeat = field.IsArray ? 1 : field.Count;
                    for (var i = 0; i < repeat; i++)
                    {
                        values.Add(ReadField(field));
                    }
                }

                return values;
            }

            private object ReadField(Field field)
            {
                switch (field.Code)
                {
                    case 'B':
                        return Take(1, field.Reverse)[0];
                    case 'H':
                        // With rH the two bytes are swapped before conversion, so the data 12 34
                        // is read as if it were 34 12.
                        return BitConverter.ToUInt16(Take(2, field.Reverse), 0);
                    case 'I':
                        return BitConverter.ToUInt32(Take(4, field.Reverse), 0);
                    case 'L':
                        return BitConverter.ToUInt64(Take(8, field.Reverse), 0);
                    case 'b':
                        // An uncounted b takes every remaining byte, so any field after it fails
                        // with "data too short" unless it reads zero bytes.
                        return Take(field.HasCount ? field.Count : _data.Length - _index, field.Reverse);
                    case 'h':
                    {
                        // Without a count, an odd trailing byte is left for later fields: 5 bytes
                        // remaining gives 2 values. r reverses the whole 2*count block, so "rh"
                        // over 01 00 02 00 yields {0x0200, 0x0100}, with both element order and
                        // byte order reversed, matching Pack.
                        var count = field.HasCount ? field.Count : (_data.Length - _index) / 2;
                        var bytes = Take(2 * count, field.Reverse);
                        return Enumerable.Range(0, count).Select(i => BitConverter.ToUInt16(bytes, 2 * i)).ToArray();
                    }
                    case 's':
                        // ASCII decoding turns bytes above 0x7F into '?'.
                        return Encoding.ASCII.GetString(Take(field.HasCount ? field.Count : _data.Length - _index, field.Reverse));
                    case 'x':
                        return ReadObject(field);
                    default:
                        throw new FormatException($"Unknown format character '{field.Code}'");
                }
            }

            private object ReadObject(Field field)
            {
                // Extra types beyond the x fields are ignored; too few throws here.
                if (_typeIndex >= _types.Length)
                {
                    throw new ArgumentException($"Format \"{_format}\" has more x fields than the {_types.Length} types given", "types");
                }

                // The type is claimed before the group is read, which is what makes nested x
                // fields take the types after their parent.
                var type = _types[_typeIndex++];
                if (field.Group != null)
                {
                    return Construct(type, ReadFields(field.Group));
                }

                if (!type.IsEnum)
                {
                    throw new ArgumentException($"A bare x needs an enum type, not {type.FullName} (format \"{_format}\")", "types");
                }

                // Marshal.SizeOf gives the width of the underlying type: 1 for byte, 2 for ushort,
                // 4 for int, 8 for long.
                var underlying = Enum.GetUnderlyingType(type);
                var bytes = Take(System.Runtime.InteropServices.Marshal.SizeOf(underlying), field.Reverse);
                // Bytes are assembled least significant first, regardless of the host byte order:
                // 2A 01 gives 0x012A. With r, Take has already reversed them, so the field is read
                // big-endian.
                ulong raw = 0;
                for (var i = bytes.Length - 1; i >= 0; i--)
                {
                    raw = (raw << 8) | bytes[i];
                }

                return Enum.ToObject(type, raw);
            }

            private byte[] Take(int count, bool reverse)
            {
                // Comparing with the remaining length avoids computing _index + count. A throw
                // here leaves _index unmoved.
                if (count > _data.Length - _index)
                {
                    throw new ArgumentException($"Data too short for format \"{_format}\": {count} bytes needed at offset {_index} of {_data.Length}", "data");
                }

                var bytes = _data.SubArray(_index, count);
                _index += count;
                if (reverse)
                {
                    Array.Reverse(bytes);
                }

                return bytes;
            }
        }

        #endregion

        #region Format parsing

        /// <summary>
        /// Plain mutable record filled by ParseSequence and only read afterwards. Count defaults to
        /// 1, so a field without digits is read or packed once.
        /// </summary>
        private class Field
        {
            public char Code;
            public int Count = 1;
            /// <summary>
            /// Separates "1b" (exactly one byte) from "b" (the rest of the data or the whole
            /// argument), which both have Count 1.
            /// </summary>
            public bool HasCount;
            public bool Reverse;
            /// <summary>
            /// Set only when '(' directly follows x; "x (" with a space leaves '(' to the default
            /// case, which throws.
            /// </summary>
            public List<Field> Group;

            /// <summary>
            /// For b, h and s the count is a length; for the others a repetition.
            /// </summary>
            public bool IsArray => Code == 'b' || Code == 'h' || Code == 's';
        }

        private static List<Field> Parse(string format)
        {
            var position = 0;
            // position is passed by reference, so a nested group's ParseSequence advances the
            // caller's cursor past the closing ')'.
            var fields = ParseSequence(format, ref position, false);
            return fields;
        }

        private static List<Field> ParseSequence(string format, ref int position, bool inGroup)
        {
            var fields = new List<Field>();
            // Pending prefixes for the next field. Digits and r may come in either order, so "r6b"
            // and "6rb" mean the same.
            var reverse = false;
            int? count = null;

            while (position < format.Length)
            {
                var c = format[position++];
                if (char.IsWhiteSpace(c))
                {
                    continue;
                }

                if (char.IsDigit(c))
                {
                    // Whitespace is skipped without ending the count, so digits accumulate across
                    // it: "1 2B" means twelve B fields.
                    count = (count ?? 0) * 10 + (c - '0');
                    continue;
                }

                switch (c)
                {
                    case 'r':
                        reverse = true;
                        continue;
                    case ')':
                        if (!inGroup)
                        {
                            throw new FormatException($"Unmatched ')' in format \"{format}\"");
                        }

                        // A count or r just before ')' would otherwise be dropped silently.
                        if (count != null || reverse)
                        {
                            throw new FormatException($"Format \"{format}\" ends a group after a count or 'r'");
                        }

                        // Returns to the x case of the enclosing call, which stores these fields
                        // as the group.
                        return fields;
                    case 'B':
                    case 'H':
                    case 'I':
                    case 'L':
                    case 'b':
                    case 'h':
                    case 's':
                    case 'x':
                        // x can take a count as well: "2x" reads two objects and claims one type
                        // from the list for each.
                        var field = new Field { Code = c, Count = count ?? 1, HasCount = count != null, Reverse = reverse };
                        if (c == 'x' && position < format.Length && format[position] == '(')
                        {
                            position++;
                            field.Group = ParseSequence(format, ref position, true);
                        }

                        fields.Add(field);
                        // Prefixes are reset here so they apply to exactly one field.
                        count = null;
                        reverse = false;
                        continue;
                    default:
                        throw new FormatException($"Unknown character '{c}' in format \"{format}\"");
                }
            }

            // Reached when the string ends before the group's ')'.
            if (inGroup)
            {
                throw new FormatException($"Missing ')' in format \"{format}\"");
            }

            if (count != null || reverse)
            {
                throw new FormatException($"Format \"{format}\" ends with a count or 'r'");
            }

            return fields;
        }

        #endregion
    }
}
