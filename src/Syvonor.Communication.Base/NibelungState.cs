/*
 * Holds a single settable closing-down flag and logs every assignment to it as an API call.
 */
using System.Diagnostics.CodeAnalysis;

namespace Syvonor.Communication.Base
{
    using Syvonor.Core;
    using Syvonor.Logging;

    public class NibelungState : INibelungState
    {
        private static ILogger Logger => LogManager.GetLogger<NibelungState>();


        private bool _closingDown;

        public bool ClosingDown
        {
            get => _closingDown;
            set
            {
                // Logged before storing, so assigning the unchanged value still produces an entry.
                Logger.LogApiCall("Setting ClosingDown({0})", value); 
                _closingDown = value;
            }
        }


        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return $"ClosingDown: {ClosingDown}";
        }
    }
}
