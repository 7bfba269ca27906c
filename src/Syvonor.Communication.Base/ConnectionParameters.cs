using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base
{
	[ExcludeFromCodeCoverage]
	public class ConnectionParameters
	{
		/// <summary>
		/// Connection interval in units of 1.25ms
		/// </summary>
		public ushort ConnectionInterval { get; set; }

		/// <summary>
		/// The peripheral slave latency for a connection in number of events
		/// </summary>
		public ushort ConnectionLatency { get; set; }
		
		/// <summary>
		/// Unit is not stated here; callers must use the same unit the controller expects.
		/// </summary>
		public ushort SupervisionTimeout { get; set; }

		/// <summary>
		/// Minimum Connection Event Length in units of 0.625ms
		/// </summary>
		public ushort MinCeLength { get; internal set; }

		/// <summary>
		/// Maximum Connection Event Length in units of 0.625ms
		/// </summary>
		public ushort MaxCeLength { get; internal set; }

		/// <summary>
		/// Copies all five values into a new instance so edits to the copy leave the original
		/// unchanged.
		/// </summary>
		public ConnectionParameters Clone()
		{
			return new ConnectionParameters
			{
				ConnectionInterval = ConnectionInterval,
				ConnectionLatency = ConnectionLatency,
				SupervisionTimeout = SupervisionTimeout,
				MinCeLength = MinCeLength,
				MaxCeLength = MaxCeLength
			};
		}

		[ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return "ConnectionInterval: " + ConnectionInterval +
				", ConnectionLatency: " + ConnectionLatency +
				", SupervisionTimeout: " + SupervisionTimeout +
				", MinCeLength: " + MinCeLength +
				", MaxCeLength: " + MaxCeLength;
		}
	}
}
