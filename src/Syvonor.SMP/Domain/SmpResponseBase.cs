/*
 * Common base for SMP response types; it cannot be instantiated directly.
 */
namespace Syvonor.SMP.Domain
{
    public abstract class SmpResponseBase
    {
        protected SmpResponseBase()
        {
        }
    }
}
