/*
 * Implements ILedControl by forwarding to IHciLayer.SetLedPatternAsync. The plain and nullable
 * two-side overloads pass their patterns straight through to the layer. The single-pattern method
 * calls the two-side overload with the same pattern on both sides, and the off method calls it
 * with NoLight on both sides.
 */
namespace Syvonor.CPD
{
    using Syvonor.HCI;
    using System.Threading;
    using System.Threading.Tasks;

    internal class LedControlHci : ILedControl
    {
        private readonly IHciLayer _hciLayer;

        public LedControlHci(IHciLayer hciLayer)
        {
            _hciLayer = hciLayer;
        }

        public async Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken)
        {
            await _hciLayer.SetLedPatternAsync(left, right, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken)
        {
            // A null side is passed on to the HCI layer unchanged.
            await _hciLayer.SetLedPatternAsync(left, right, cancellationToken).ConfigureAwait(false);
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
