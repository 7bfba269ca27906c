/*
 * Fills caller-supplied buffers with random bytes; implementations are disposable.
 */
using System;

namespace Syvonor.SMP
{
    public interface IRandom : IDisposable
    {
        void NextBytes(byte[] buffer);
    }
}
