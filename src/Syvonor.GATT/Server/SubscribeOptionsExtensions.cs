/*
 * Turns a written CCCD value into a SubscribeOptions member. It rejects anything but exactly two
 * bytes whose second byte is zero and whose first byte does not exceed the numeric value of
 * Indicate.
 */
using System;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
    public static class SubscribeOptionsExtensions
    {
        public static SubscribeOptions ParseValue(byte[] val)
        {
            if (val==null)
            {
                throw new ArgumentNullException(nameof(val));
            }
            if (val.Length != 2)
            {
                throw new InvalidGattDataException();
            }

            if (val[0] > (byte) SubscribeOptions.Indicate || val[1] != 0)
            {
                throw new InvalidGattDataException();
            }

            return (SubscribeOptions) val[0];
        }
    }
}
