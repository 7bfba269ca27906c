/*
 * Supplies the current time through an interface rather than reading the clock directly.
 */
using System;

namespace Syvonor.SMP
{
    public interface IDateTimeProvider
    {
        DateTime Now();
    }
}
