/*
 * Async control of two LEDs: patterns may be set per side, with a nullable-argument overload, for
 * both at once, or switched off.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.CPD
{
    public interface ILedControl
    {
        Task SetLedsAsync(LedPattern left, LedPattern right, CancellationToken cancellationToken);

        Task SetLedsAsync(LedPattern? left, LedPattern? right, CancellationToken cancellationToken);

        Task SetLedsAsync(LedPattern both, CancellationToken cancellationToken);

        Task SetLedsOffAsync(CancellationToken cancellationToken);
    }
}
