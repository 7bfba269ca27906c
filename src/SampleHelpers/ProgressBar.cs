namespace SampleHelpers
{
	using System;

	public static class ProgressBar
	{
		/// <summary>
		/// Redraws one line in place with "\r". The percentage is expected in 0..100. Example: 50%
		/// of 40 gives 20 filled cells.
		/// </summary>
		public static void ShowProgressBar(int percentage, int lineLength)
		{
			// Calculate the number of hashes to display.
			var numChars = percentage * lineLength / 100;

			// Corner cases
			if (percentage > 0 && numChars == 0)
				numChars = 1;
			else if (percentage == 100)
				numChars = lineLength;
			else if (percentage < 100 && numChars == lineLength)
				numChars = lineLength - 1;

			// Make the hashtag string
			var hashTags = new string('█', numChars) + new string('▒', lineLength - numChars);

			// Display to the console...
			Console.Write("\r{0} {1}%", hashTags, percentage);
		}
	}
}
