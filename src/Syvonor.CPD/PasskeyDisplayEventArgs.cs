/*
 * Event data with no members; raising the event is the whole signal.
 */
using System;

namespace Syvonor.CPD
{
    public class PasskeyDisplayEventArgs : EventArgs
    {
    }
}
