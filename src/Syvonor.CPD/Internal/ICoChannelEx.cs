/*
 * Internal extension of ICoChannel that adds a hidden generic lookup limited to reference types.
 */
using System.ComponentModel;
using Syvonor.CPD.Device.COC;

#nullable enable

namespace Syvonor.CPD.Internal
{
    /// <summary>
    /// Internal-only extension of ICoChannel.
    /// </summary>
    public interface ICoChannelEx : ICoChannel
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        T GetByType<T>() where T : class;
    }
}
