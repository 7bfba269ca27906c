/*
 * Writes lines to the console in an optional foreground color under one lock, so that, among
 * callers using these methods, a color change and its line are not interleaved with another
 * writer. Every message passes through WriteColor, which sets the color with a ColoredSection and
 * puts it back when the section is disposed.
 */
namespace SampleHelpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ConsoleHelpers
    {
        private static readonly object WriteLock = new object();


        /// <summary>
        /// Captures the current foreground color on construction and restores it on Dispose. A null
        /// color leaves the current color in place, so the section then changes nothing.
        /// </summary>
        public class ColoredSection : IDisposable
        {
            private readonly ConsoleColor? _oldColor;

            public ColoredSection(ConsoleColor? color)
            {
                _oldColor = Console.ForegroundColor;
                if (color != null)
                    Console.ForegroundColor = (ConsoleColor) color;
            }

            public void Dispose()
            {
                if (_oldColor != null)
                    Console.ForegroundColor = (ConsoleColor) _oldColor;
            }
        }

        public static void WriteException(Exception ex)
        {
            WriteError(ex.ToString());
        }

        public static void Write(string format, params object[] args)
        {
            WriteColor(null, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            WriteColor(ConsoleColor.Red, format, args);
        }

        public static void WriteWarn(string format, params object[] args)
        {
            WriteColor(ConsoleColor.Yellow, format, args);
        }

        public static void WriteColor(ConsoleColor color, string format, params object[] args)
        {
            // The explicit nullable wrap selects the other overload. Passing the plain color would
            // bind back to this method and recurse.
            WriteColor(new ConsoleColor?(color), format, args);
        }

        public static void WriteColor(ConsoleColor? color, string format, params object[] args)
        {
            lock (WriteLock)
            {
                using (new ColoredSection(color))
                {
                    // With no arguments the text is written literally, so braces in it are not
                    // parsed as format placeholders. An exception's ToString from WriteException
                    // is one example of such text.
                    if (args == null || args.Length == 0)
                        Console.WriteLine(format);
                    else
                        Console.WriteLine(format, args);
                }
            }
        }

        public static string DumpBuffer<T>(IEnumerable<T> array)
        {
            if (array == null) throw new ArgumentNullException("array");

            // For {1, 2, 3} this returns "[1, 2, 3]"; an empty sequence gives "[]".
            return $"[{string.Join(", ", array.Select(e => e.ToString()))}]";
        }
    }
}
