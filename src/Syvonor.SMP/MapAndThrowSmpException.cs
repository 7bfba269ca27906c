/*
 * Delegate shape for handlers taking an SMP opcode and a connection handle.
 */
using Syvonor.Core.Domain;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP
{
    public delegate void MapAndThrowSmpException(SmpOpcode smpOpcode, ConnectionHandle connectionHandle);
}
