/*
 * Provides blocking console prompts for sample programs: a keyed menu, a yes/no question, free
 * text, a bounded integer with a default, a single-digit choice, and a pick of an IoCapabilities
 * value. Both shorter UserMenu overloads turn their input into a text-to-color map and pass it to
 * the full overload, which asks GetMenuItemColor for each item's color. SelectIoCap is built on
 * that menu and maps the returned index back to its list. Each prompt except GetText repeats until
 * it gets input it accepts, and any changed foreground color is reset right after the colored
 * line.
 */
using Syvonor.Communication.Base.SMP;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SampleHelpers
{
    public static class SimpleMenu
    {
        public static int? UserMenu(IList<string> choices, string headline)
        {
            return UserMenu(choices, headline, (Dictionary<string, ConsoleColor>)null);
        }
        public static int? UserMenu(IList<string> choices, string headline, IEnumerable<string> itemsToHighlight)
        {
            // Every highlight string maps to green; ToDictionary throws if the same string appears
            // twice.
            var colors = itemsToHighlight == null ? null : itemsToHighlight.ToDictionary(i => i, i => ConsoleColor.Green);
            return UserMenu(choices, headline, colors);
        }
        public static int? UserMenu(IList<string> choices, string headline, Dictionary<string, ConsoleColor> textColorMap)
        {
            // An empty list returns null at once, the same result as pressing Escape, so callers
            // cannot tell the two apart.
            if (choices.Count == 0)
            {
                return null;
            }

            while (true)
            {
                Console.WriteLine();
                Console.WriteLine(" {0} ", headline);
                Console.WriteLine(new string('=', headline.Length + 2));

                // Only the first 26 items are listed, one per letter a to z.
                int maximumNumber = choices.Count <= 26 ? choices.Count : 26;
                // Up to nine items use keys 1 to 9; larger lists switch to letters, so 12 items
                // get keys a to l.
                char firstChar = (choices.Count <= 9 ? '1' : 'a');

                for (int i = 0; i < choices.Count; i++)
                {
                    // The key is the first key character shifted by the item index, so index 2
                    // shows as '3' or 'c'.
                    var key = (char) (firstChar + (char) i);
                    var element = choices[i];
                    var menuItemColor = GetMenuItemColor(textColorMap, element);
                    if (menuItemColor != null)
                        Console.ForegroundColor = menuItemColor.Value;
                    Console.WriteLine("{0}. {1}", key, element);
                    Console.ResetColor();

                    if (i + 1 >= maximumNumber)
                    {
                        break;
                    }
                }
                Console.WriteLine();
                Console.WriteLine("Choose one: ");

                ConsoleKeyInfo kbdKey = Console.ReadKey();
                if (kbdKey.Key == ConsoleKey.Escape)
                {
                    return null;
                }

                // Lowercasing lets 'C' and 'c' both count; with letter keys, 'c' minus 'a' gives
                // index 2.
                int selectedIndex = char.ToLower(kbdKey.KeyChar) - firstChar;

                // The index is checked against the full list count; anything outside it prints an
                // error and redraws the whole menu.
                if (selectedIndex >= 0 && selectedIndex < choices.Count)
                {
                    return selectedIndex;
                }

                Console.WriteLine();
                Console.WriteLine("Bad choice. Try again!");
            }
        }

        public static bool GetYesNo(string headline)
        {
            if (headline == null) throw new ArgumentNullException("headline");
            Console.Write(headline + " [Y|N]: ");
            ConsoleKeyInfo kbdKey = Console.ReadKey();
            Console.WriteLine();
            // ConsoleKey ignores case, so lower and upper case Y or N both end the loop, and any
            // other key asks again.
            while ((kbdKey.Key != ConsoleKey.Y) && (kbdKey.Key != ConsoleKey.N))
            {
                Console.Write(headline + " [Press Y for yes or N for no]: ");
                kbdKey = Console.ReadKey();
                Console.WriteLine();
            }
            return (kbdKey.Key == ConsoleKey.Y);
        }

        public static string GetText(string prompt, bool newLine = true)
        {
            if (newLine)
                Console.WriteLine(prompt);
            else
                Console.Write(prompt);
            // Whatever Console.ReadLine returns is passed back unchanged, including null when
            // input has ended.
            return Console.ReadLine();
        }

        public static int GetInt(string text, int minValue, int maxValue, int defaultValue)
        {
            // Every #DEFAULT# in the prompt text is replaced by the default value before it is
            // shown.
            Console.Write(text.Replace("#DEFAULT#", defaultValue.ToString()));
            while (true)
            {
                string line = Console.ReadLine();
                line = (line == null) ? "" : line.Trim();
                // Blank or null input returns the default without a range check.
                if (string.IsNullOrEmpty(line))
                    return defaultValue;
                int result;
                if (!int.TryParse(line, out result))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Invalid number");
                    Console.ResetColor();
                }
                else if (result < minValue || (maxValue != -1 && result > maxValue))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Must be between {0} and {1}", minValue, maxValue);
                    Console.ResetColor();
                }
                else
                {
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns a zero-based index: key '1' gives 0, and the accepted range runs from 0 up to
        /// and including max.
        /// </summary>
        public static int GetChoice(int max)
        {
            while (true)
            {
                ConsoleKeyInfo kbdKey = Console.ReadKey();
                // Keys that are not digits are ignored without any message, and '0' gives -1,
                // which is rejected.
                if (char.IsDigit(kbdKey.KeyChar))
                {
                    int choice = kbdKey.KeyChar - '1';
                    if (choice >= 0 && choice <= max)
                    {
                        Console.WriteLine();
                        return choice;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the color of the first map entry whose key appears anywhere inside the item text,
        /// or null to keep the default color.
        /// </summary>
        private static ConsoleColor? GetMenuItemColor(Dictionary<string, ConsoleColor> textColorMap, string menuText)
        {
            if (textColorMap != null)
            {
                foreach (var textColorPair in textColorMap)
                {
                    if (menuText.Contains(textColorPair.Key))
                    {
                        return textColorPair.Value;
                    }
                }
            }
            return null;
        }

        public static IoCapabilities SelectIoCap()
        {
            var iocapsToPick = new List<IoCapabilities>
            {
                IoCapabilities.DisplayOnly,
                IoCapabilities.DisplayYesNo,
                IoCapabilities.KeyboardOnly,
                IoCapabilities.NoInputNoOutput,
                IoCapabilities.KeyboardDisplay
            };
            var selectedIndex = SimpleMenu.UserMenu(iocapsToPick.Select(r => r.ToString()).ToList(), "Select IoCapabilities");
            // Moves to a new line after the key the menu echoed.
            Console.WriteLine();
            if (selectedIndex != null)
            {
                return iocapsToPick[selectedIndex.Value];
            }
            // If the menu is left with Escape, NoInputNoOutput is used as the fallback.
            return IoCapabilities.NoInputNoOutput;
        }
    }
}
