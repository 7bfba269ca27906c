/*
 * Event data carrying a passkey number that handlers can read or replace.
 */
using System;

namespace Syvonor.CPD
{
    public class PasskeyConfirmEventArgs : EventArgs
    {
        public int Passkey { get; set; }
    }
}
