using System;
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.CPD.Device.COC
{
	/// <summary>
	/// Provides arguments for Connection Oriented Channel credits available events.
	/// </summary>
	public class CoCCreditsAvailableArgs
    {
	    /// <summary>
	    /// CoC Channel
	    /// </summary>
	    public ICoChannel Channel { get; }

	    /// <summary>
	    /// Gets the credits added.
	    /// </summary>
	    /// <value>The credits added.</value>
	    public int CreditsAdded { get; }

	    /// <summary>
	    /// Gets the available credits.
	    /// </summary>
	    /// <value>The available credits.</value>
	    public int AvailableCredits { get; }

		/// <summary>
		/// Keeps the channel that produced the credit notice together with the new total and the
		/// amount just added.
		/// </summary>
		public CoCCreditsAvailableArgs(ICoChannel channel, int availableCredits, int creditsAdded)
		{
			Channel = channel ?? throw new ArgumentNullException(nameof(channel));
			// Both counts are rejected if negative; zero is accepted for each.
			if (availableCredits < 0) throw new ArgumentException("Must be positive or zero", nameof(availableCredits));
			if (creditsAdded < 0) throw new ArgumentException("Must be positive or zero", nameof(creditsAdded));

			AvailableCredits = availableCredits;
			CreditsAdded = creditsAdded;
		}

	    [ExcludeFromCodeCoverage]
		public override string ToString()
		{
			return $"{nameof(CoCCreditsAvailableArgs)} [{nameof(AvailableCredits)}: {AvailableCredits}, {nameof(CreditsAdded)}: {CreditsAdded}] (Slave PSM: {Channel.SlavePsm})";
		}
	}
}
