/*
 * Delivers one GATT notification with its characteristic and value, both required; unlike an
 * indication, it has nothing to confirm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core;
using Syvonor.GATT.Domain;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class NotificationEventArgs : EventArgs
    {
        private readonly byte[] _value;

        public ICharacteristic Characteristic { get; }

        /// <summary>
        /// The array passed to the constructor, exposed read-only without a copy.
        /// </summary>
        public IReadOnlyCollection<byte> Value => _value;

        public NotificationEventArgs(ICharacteristic characteristic, byte[] value)
        {
            Characteristic = characteristic ?? throw new ArgumentNullException(nameof(characteristic));
            _value         = value          ?? throw new ArgumentNullException(nameof(value));
        }

        public override string ToString()
        {
            return $"{Characteristic.Uuid} : {StringExtensions.ToHexString(_value, false)}";
        }
    }
}
