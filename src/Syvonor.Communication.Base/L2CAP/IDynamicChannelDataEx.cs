/*
 * GetByType is hidden from editors and constrained to reference types.
 */
using System.ComponentModel;

namespace Syvonor.Communication.Base.L2CAP
{
    public interface IDynamicChannelDataEx
    {
        [EditorBrowsable(state: EditorBrowsableState.Never)]
        T GetByType<T>()
            where T : class;
    }
}
