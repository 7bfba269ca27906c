/*
 * Passes discovery start and stop requests straight to a GAP layer, adding only argument checks,
 * logging and virtual hooks that subclasses can override.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.GAP;
using Syvonor.Logging;

namespace Syvonor.CPD.Internal
{
    public class CPDStandardExtender : ICPDExtender, IDisposable
    {
        private static ILogger Logger => LogManager.GetLogger<CPDStandardExtender>();

        /// <summary>
        /// Throws ArgumentNullException for a null factory or host. The GAP layer is read from
        /// factory.Controller only once, so a later change to the controller is not picked up.
        /// </summary>
        public CPDStandardExtender(INibelungAbstractFactory factory, ICPDExenderHost host)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            _gapLayer = factory.Controller.Gap;
            Logger.Debug("Instantiating {0}()", typeof(CPDStandardExtender).Name);
        }

        public virtual async Task DiscoverAsync(DiscoverConfig discoverConfig, CancellationToken cancellationToken)
        {
            await this._gapLayer.DiscoverAsync(discoverConfig, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the DiscoverResult produced by the GAP layer unchanged.
        /// </summary>
        public virtual async Task<DiscoverResult> StopDiscoverAsync(CancellationToken cancellationToken)
        {
            return await this._gapLayer.StopDiscoverAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing here. It receives true when called through Dispose(), and subclasses
        /// override it to release their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private readonly IGapLayer _gapLayer;
    }
}
