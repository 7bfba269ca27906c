/*
 * Delivers one GATT indication, with its characteristic and value, and lets exactly one handler
 * confirm it. The confirmation callback is held until the first SendConfirmation call, which
 * clears it before invoking it, so any later call throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Core;
using Syvonor.GATT.Domain;

namespace Syvonor.CPD.Device
{
    [ExcludeFromCodeCoverage]
    public class IndicationEventArgs : EventArgs
    {
        private readonly byte[] _value;

        private Func<CancellationToken, Task> _confirmationCallback;

        public ICharacteristic Characteristic { get; }

        /// <summary>
        /// Exposes the caller's own array through a read-only interface; the constructor stores it
        /// without copying.
        /// </summary>
        public IReadOnlyCollection<byte> Value => _value;

        public IndicationEventArgs(ICharacteristic characteristic, byte[] value,
                                   Func<CancellationToken, Task> confirmationCallback)
        {
            Characteristic       = characteristic       ?? throw new ArgumentNullException(nameof(characteristic));
            _value               = value                ?? throw new ArgumentNullException(nameof(value));
            _confirmationCallback = confirmationCallback ?? throw new ArgumentNullException(nameof(confirmationCallback));
        }

        public async Task SendConfirmation(CancellationToken cancellationToken)
        {
            var callback = _confirmationCallback;
            if (callback == null)
            {
                throw new InvalidOperationException(
                                                    "Indication Confirmation can only be send once per Indication event");
            }

            // Cleared before the await, so a call made after this line throws even if this
            // callback fails or has not finished.
            _confirmationCallback = null;
            await callback(cancellationToken).ConfigureAwait(false);
        }

        public override string ToString()
        {
            return $"{Characteristic.Uuid} : {StringExtensions.ToHexString(_value, false)}";
        }
    }
}
