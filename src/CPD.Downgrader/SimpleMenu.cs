using System;
using System.Collections.Generic;

namespace CPD.Downgrader
{
    /// <summary>
    /// Just a dumb, TUI style, adhoc menu.
    /// </summary>
    static class SimpleMenu
    {
        /// <summary>
        /// Returns a zero-based index, or null for an empty list or Escape.
        /// </summary>
        public static int? UserMenu(IList<string> choices, string headline)
        {   
            // Verify a choice exists
            if (choices.Count == 0)
            {
                return null;
            }

            // Loop forever
            while (true)
            {
                Console.WriteLine();
                Console.WriteLine(" {0} ", headline);
                // The underline is two longer than the headline, matching the spaces printed
                // around it.
                Console.WriteLine(new string('=', headline.Length + 2));

                // Create a counter we can use
                int i = 1;

                // For each menu item
                foreach (string item in choices)
                {
                    // Do an anti-parenthetical like menu item display
                    Console.WriteLine("{0}. {1}", i, item);
                    // At most eight items are listed, since single-key selection only covers '1'
                    // to '8'.
                    if (++i >= 9) break;
                }

                Console.WriteLine();
                // The menu is redrawn after every invalid key.
                Console.WriteLine("Choose one: ");

                // Get the key the user pressed
                var key = Console.ReadKey();

                // If they pressed escape while we were waiting, then exit
                if (key.Key == ConsoleKey.Escape)
                    return null;

                // If not the escape key, then they pressed something else than goofy
                // ReSharper disable once InconsistentNaming
                var GenericCharacter = key.KeyChar;

                // Is the key they pressed a digit?
                if (char.IsDigit(GenericCharacter))
                {
                    // Get the menu item id by subtracting out the ascii of 1
                    int menuSelection = GenericCharacter - '1';

                    // Verify they range is correct for our menu size
                    if (menuSelection >= 0 && menuSelection < choices.Count)
                    {
                        return menuSelection;
                    }
                }

                Console.WriteLine("Bad choice. Try again!");
            }
        }
    }
}
