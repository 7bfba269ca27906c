/*
 * Implements ILedControl by forwarding to an IAirLink. The plain and nullable two-side overloads
 * pass their patterns straight through to the AirLink. The single-pattern method calls the
 * two-side overload with the same pattern on both sides, and the off method calls it with NoLight
 * on both sides.
 */
namespace Syvonor.CPD
{
    using Syvonor.NoahLink;
    using System.Threading;
    using System.Threading.Tasks;

    internal class LedControlDirect : ILedControl
    {
        private readonly IAirLink _airLink;

        public LedControlDirect(IAirLink airLink)
        {
            _airLink = airLink;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            await _airLink.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null side is passed on to the AirLink unchanged.
        /// </summary>
        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            await _airLink.SetLedsAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken)
        {
            await SetLedsAsync(both, both, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsOffAsync(CancellationToken cancellationToken)
        {
            await SetLedsAsync(LedPattern.NoLight, LedPattern.NoLight, cancellationToken).ConfigureAwait(false);
        }
    }
}
