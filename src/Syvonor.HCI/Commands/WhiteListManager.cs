/*
 * Wraps the controller's LE white list commands. Each method packs a command buffer with
 * StructPack, starting with the 16-bit opcode and a zero byte and followed by any parameters. It
 * sends the buffer through the injected IHciLayer under the same opcode and returns the typed
 * response from the send result unchanged. SetWhiteListAsync builds on the single-entry calls: it
 * clears the list, then adds each address in order. Apart from the HCI layer reference, no state
 * is kept between calls.
 */
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Response;
using Syvonor.Core;
using Syvonor.Core.Device;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syvonor.HCI.Commands
{
    internal class WhiteListManager
    {
        private readonly IHciLayer _hciLayer;
        private static ILogger Logger => LogManager.GetLogger<WhiteListManager>();

        public WhiteListManager(IHciLayer hciLayer)
        {
            _hciLayer = hciLayer ?? throw new ArgumentNullException(nameof(hciLayer));
        }

        /// <summary>
        /// Replaces the whole list. Because the clear is sent first, a failure partway leaves the
        /// controller holding only the addresses added before it. For example, with [A, B, C] where
        /// B fails, the list ends up holding A and the call returns B's failed status.
        /// </summary>
        public async Task<BleStatusResponse> SetWhiteListAsync(IEnumerable<Address> addresses, CancellationToken cancellationToken)
        {
            if (addresses == null) throw new ArgumentNullException(nameof(addresses));
            // Enumerates the input once, so the logging and the add loop see the same snapshot. A
            // null element is only rejected later, by AddDeviceToWhiteListAsync, after the list
            // has already been cleared.
            var addressList = addresses.ToList();

            // Builds the joined address string only when API logging is on, sparing the work
            // otherwise.
            if (ApiLoggingHelpers.IsApiLogEnabled(Logger))
            {
                ApiLoggingHelpers.LogApiCall(Logger, "SetWhiteList([{0}])",
                    string.Join(", ", addressList.Select(a => a.AddressBytesAsString())));
            }

            var clearResult = await ClearWhiteListAsync(cancellationToken).ConfigureAwait(false);
            // A failed clear stops the method before any add is sent, and its status is returned
            // wrapped.
            if (!clearResult.IsSuccess) return new BleStatusResponse(clearResult);

            // Holds the latest add response. It stays null only when the address list is empty.
            HciStatusResponse result = null;
            foreach (var address in addressList)
            {
                result = await AddDeviceToWhiteListAsync(address, cancellationToken).ConfigureAwait(false);
                if (!result.IsSuccess) return new BleStatusResponse(result);
            }

            // With no addresses, the clear's own response is not passed on; a parameterless
            // BleStatusResponse is returned instead.
            return result == null
                ? new BleStatusResponse()
                : new BleStatusResponse(result);
        }

        public async Task<HciStatusResponse> ClearWhiteListAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "ClearWhiteListAsync()");
            // Has no parameters, so the buffer is just the opcode and the zero byte.
            var sendBuffer = StructPack.Pack("HB",
                CommandOpcode.LeClearWhiteList, // opcode
                0); // <no parameters>

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeClearWhiteList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

        public async Task<HciStatusResponse> AddDeviceToWhiteListAsync(Address address, CancellationToken cancellationToken)
        {
            if (address == null) throw new ArgumentNullException(nameof(address));
            ApiLoggingHelpers.LogApiCall(Logger, "AddDeviceToWhiteListAsync({0})", address);

            // After the header come the address-type byte and the six bytes from ToByteArray, laid
            // out by the format's "r6b" part.
            var sendBuffer = StructPack.Pack("HB Br6b",
                CommandOpcode.LeAddDeviceToWhiteList, // opcode
                0, // <no parameters>
                (byte)address.AddressType, // Address_Type
                address.ToByteArray()); // Address

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeAddDeviceToWhiteList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

        public async Task<HciStatusResponse> RemoveDeviceFromWhiteListAsync(Address address, CancellationToken cancellationToken)
        {
            if (address == null) throw new ArgumentNullException(nameof(address));
            ApiLoggingHelpers.LogApiCall(Logger, "RemoveDeviceFromWhiteListAsync({0})", address);

            // Uses the same layout as the add command; only the opcode differs.
            var sendBuffer = StructPack.Pack("HB Br6b",
                CommandOpcode.LeRemoveDeviceFromWhiteList, // opcode
                0, // <no parameters>
                (byte)address.AddressType, // Address_Type
                address.ToByteArray()); // Address

            var sendResult =
                await _hciLayer.SendHciCommandAsync<HciStatusResponse>(CommandOpcode.LeRemoveDeviceFromWhiteList,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

        /// <summary>
        /// The reply is parsed as LeReadWhiteListSizeResponse, and its status is not checked here.
        /// </summary>
        public async Task<LeReadWhiteListSizeResponse> ReadWhiteListSizeAsync(CancellationToken cancellationToken)
        {
            ApiLoggingHelpers.LogApiCall(Logger, "LeReadWhiteListSize()");
            var sendBuffer = StructPack.Pack("HB",
                CommandOpcode.LeReadWhiteListSize, // opcode
                0); // <no parameters>

            var sendResult =
                await _hciLayer.SendHciCommandAsync<LeReadWhiteListSizeResponse>(CommandOpcode.LeReadWhiteListSize,
                    sendBuffer,
                    cancellationToken).ConfigureAwait(false);

            return sendResult.Result;
        }

    }
}
