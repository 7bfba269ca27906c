/*
 * Start and Stop lifecycle, plus lookup of a signalling handler by type that can throw when none
 * is found.
 */
using Syvonor.L2CAP.Signalling.Handlers;
using System;

namespace Syvonor.L2CAP.Signalling
{
    public interface IL2CapSignalling : IDisposable
    {
        void Start();

        void Stop();

        T GetSignallingHandler<T>(bool throwOnNotFound) where T : class, IL2CapSignallingHandler;
    }
}
