using System;

namespace CPD.Downgrader
{
    /// <summary>
    /// Console wrapper class which disallows error up to a certain contained method or property.
    /// </summary>
    class SafeConsole
    {
        /// <summary>
        /// Only colour, cursor and Ctrl+C handling are suppressed. Text output always goes to the
        /// console.
        /// </summary>
        private readonly bool _suppressIO;

        /// <summary>
        /// Initializes the console wrapper.
        /// </summary>
        public SafeConsole(bool suppressIO)
        {
            _suppressIO = suppressIO;
        }

        /// <summary>
        /// Wraps the underlying Set of ForegroundColor.
        /// </summary>
        public void SetForegroundColor(ConsoleColor color)
        {
            if (!_suppressIO)
                Console.ForegroundColor = color;
        }

        /// <summary>
        /// Wraps the underlying Set of CursorVisible.
        /// </summary>
        public void SetCursorVisible(bool value)
        {
            if (!_suppressIO)
                Console.CursorVisible = value;
        }

        /// <summary>
        /// Wraps the underlying Set of CancelKeyPress.
        /// </summary>
        public void SetCancelKeyPress(ConsoleCancelEventHandler handler)
        {
            // Handlers are only added, never removed, so each call adds another handler.
            if (!_suppressIO)
                Console.CancelKeyPress += handler;
        }

        /// <summary>
        /// Wraps the underlying ResetColor() method.
        /// </summary>
        public void ResetColor()
        {
            if (!_suppressIO)
                Console.ResetColor();
        }

        /// <summary>
        /// Wraps the underlying WriteLine() method.
        /// </summary>
        public void WriteLine()
        {
            // Plain writes are never suppressed, so messages still appear on a restricted console.
            Console.WriteLine();
        }

        /// <summary>
        /// Wraps the underlying WriteLine(string) method.
        /// </summary>
        public void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Wraps the underlying Write(string) method.
        /// </summary>
        public void Write(string message)
        {
            Console.Write(message);
        }
    }
}
