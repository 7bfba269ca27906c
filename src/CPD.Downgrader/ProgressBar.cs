using System;

namespace CPD.Downgrader
{
    /// <summary>
    /// Handles activity percentage display.
    /// </summary>
    static class ProgressBar
    {
        // Send a message to the user as to the progress status
        public static void ShowProgressBar(int percentage, int lineLength, bool reverse = false)
        {
            // Calculate the percentage
            var percentageOfLine = percentage * lineLength / 100;

            // Ensure we always print something for progress, or if we are 100% finished, print a full line
            if (percentage > 0 && percentageOfLine == 0) percentageOfLine = 1;
            else if (percentage == 100) percentageOfLine = lineLength;
            else if (percentage < 100 && percentageOfLine == lineLength) percentageOfLine = lineLength - 1;

            // Determine line fill format
            string lineFormat;
            // In reverse mode the solid part shrinks as progress grows.
            if (reverse)
            {
                var solidLineLength = lineLength - percentageOfLine;
                lineFormat = new string('█', solidLineLength) + new string('▒', percentageOfLine);
            }
            else
            {
                lineFormat = new string('█', percentageOfLine) + new string('▒', lineLength - percentageOfLine);
            }

            // Format and print the result
            string percent = string.Format("{0}%", percentage);
            // '\r' redraws the same line. PadRight(4) blanks leftover characters when the text
            // gets shorter, for example "100%" to "5%".
            Console.Write("\r{0} {1}", lineFormat, percent.PadRight(4));
        }
    }
}
