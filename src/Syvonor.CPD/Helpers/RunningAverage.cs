/*
 * Keeps the most recent _period samples and recomputes their mean on every add; SetSpecificValue
 * discards the history, so the average then equals that value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Syvonor.CPD.Helpers
{
	public class RunningAverage
	{
		private readonly int _period;

		private List<int> _values;

		public double Average { get; private set; }

		public RunningAverage(int period)
		{
			_period = period;
			_values = new List<int>();
		}

		public void AddValue(int value)
		{
			// With period 3 and samples 1, 2, 3, adding 7 drops the 1, leaving 2, 3, 7 and an
			// Average of 4.
			if (_values.Count >= _period)
			{
				_values = _values.Skip(1).ToList();
			}
			_values.Add(value);

			Average = _values.Average();
		}

		public void SetSpecificValue(int value)
		{
			_values = new List<int>();
			AddValue(value);
		}
	}
}
