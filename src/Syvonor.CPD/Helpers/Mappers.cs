/*
 * Translates between the communication layer's address, advertising, connect-fail, security and
 * link-update types and the CPD-facing equivalents. Most mappers are one-to-one switches that
 * throw InvalidOperationException for any value they do not list. The invalid-reason mapper
 * instead returns a readable fallback text. The security mapper rebuilds the flags one bit at a
 * time.
 */
using System;
using Syvonor.Communication.Base.HCI.Advertising;
using Syvonor.CPD.Factory;
using Syvonor.CPD.Device;
using Syvonor.Domain;

namespace Syvonor.CPD.Helpers
{
	public static class Mappers
	{
		/// <summary>
		/// Maps the four known address kinds. Any other value, including an undefined cast integer,
		/// throws rather than defaulting.
		/// </summary>
		public static AddressType MapBleAddressType(BleAddressType bleAddressType)
		{
			switch (bleAddressType)
			{
				case BleAddressType.PublicDeviceAddress:
					return AddressType.PublicDeviceAddress;

				case BleAddressType.PublicIdentityAddress:
					return AddressType.PublicIdentityAddress;

				case BleAddressType.RandomDeviceAddress:
					return AddressType.RandomDeviceAddress;

				case BleAddressType.RandomIdentityAddress:
					return AddressType.RandomIdentityAddress;

				default:
					throw new InvalidOperationException($"Unknown address type: {bleAddressType}");
			}
		}

		/// <summary>
		/// This is the exact inverse of MapBleAddressType, so mapping a value there and back
		/// returns the starting value.
		/// </summary>
		public static BleAddressType MapAddressType(AddressType addressType)
		{
			switch (addressType)
			{
				case AddressType.PublicDeviceAddress:
					return BleAddressType.PublicDeviceAddress;

				case AddressType.PublicIdentityAddress:
					return BleAddressType.PublicIdentityAddress;

				case AddressType.RandomDeviceAddress:
					return BleAddressType.RandomDeviceAddress;

				case AddressType.RandomIdentityAddress:
					return BleAddressType.RandomIdentityAddress;

				default:
					throw new InvalidOperationException($"Unknown address type: {addressType}");
			}
		}

		public static AdvertisementTypes MapAdvertisementType(ushort eventType)
		{
			// These are the extended bits for "scannable-undirected" (0x0010). The BLE standards pretend otherwise, but unfortunately
			// nowhere is a list of BT-extended bits indicating the properties - and the original Bluetooth legacy bits are partly a mess.
			// And extended ADV-types may be sent as using the legacy bits as well, e.g. extended SCAN_RSP. So simply trust that this bit
			// indicates extended ones (it does, as far as we know them) and decode appropriately
			if ((eventType & (ushort) 0x0010) == 0)
			{
				// Any event type with bit 0x0010 clear is reported as extended advertising,
				// whatever its other bits are.
				return AdvertisementTypes.ADV_EXT_IND;
			}

			// LE_LEGACY_ADVERTISING_... bits are taken from SDK's le-legacy-advertising-pdu.h
			switch ((AdvertisingEventType) ((byte) eventType & 0x1F))
			{
				case AdvertisingEventType.ADV_DIRECT_IND:
					return AdvertisementTypes.ADV_DIRECT_IND;

				case AdvertisingEventType.ADV_IND:
					return AdvertisementTypes.ADV_IND;

				case AdvertisingEventType.ADV_NONCONN_IND:
					return AdvertisementTypes.ADV_NONCONN_IND;

				case AdvertisingEventType.SCAN_RSP_to_ADV_IND:
					// Scan responses are reported as their originating advertising type combined
					// with the SCAN_RSP flag, not as a separate kind.
					return AdvertisementTypes.ADV_IND | AdvertisementTypes.SCAN_RSP;

				case AdvertisingEventType.SCAN_RSP_to_ADV_SCAN_IND:
					return AdvertisementTypes.ADV_SCAN_IND | AdvertisementTypes.SCAN_RSP;

				case AdvertisingEventType.ADV_SCAN_IND:
					return AdvertisementTypes.ADV_SCAN_IND;

				default:
					throw new InvalidOperationException($"Unknown Advertisement Type: {eventType}");
			}
		}

		/// <summary>
		/// Unlike the other mappers, this never throws: any unlisted reason returns the text
		/// "Unknown reason".
		/// </summary>
		public static string MapInvalidReason(ValidateDeviceResult reason)
		{
			switch (reason)
			{
				case ValidateDeviceResult.IsValid:
					return "Is valid";

				case ValidateDeviceResult.FirmwareMismatch:
					return "Internal firmware version mismatch. Run Upgrader to repair.";

				case ValidateDeviceResult.FirmwareTooOld:
					return "Firmware too old. Run Upgrader.";

				case ValidateDeviceResult.NonBleDevice:
					return "Device is not BLE compatible";

				default:
					return "Unknown reason";
			}
		}

		/// <summary>
		/// Copies the six link-update values straight across in the same order, with no unit
		/// conversion and no range checking.
		/// </summary>
		public static ConnectionUpdateParametersEventArgs ConstructCpdUpdateParms(Communication.Base.L2CAP.OnL2CapSignallingEventArgs eventArgs)
		{
			return new ConnectionUpdateParametersEventArgs(eventArgs.ConnIntervalMin, eventArgs.ConnIntervalMax, eventArgs.ConnLatency, eventArgs.SupervisionTimeout, eventArgs.MinCeLength, eventArgs.MaxCeLength);
		}

		/// <summary>
		/// The three fail phases map by name; any other value throws InvalidOperationException.
		/// </summary>
		public static ConnectFailPhase MapConnectFailPhase(Communication.Base.HCI.Response.ConnectFailPhase connectFailPhase)
		{
			switch (connectFailPhase)
			{
				case Communication.Base.HCI.Response.ConnectFailPhase.NotFailed:
					return ConnectFailPhase.NotFailed;
				case Communication.Base.HCI.Response.ConnectFailPhase.ConnectPhase:
					return ConnectFailPhase.ConnectPhase;
				case Communication.Base.HCI.Response.ConnectFailPhase.ValidateConnectionPhase:
					return ConnectFailPhase.ValidateConnectionPhase;
				default:
					throw new InvalidOperationException($"Unknown Connect-Fail-Phase Type: {connectFailPhase}");
			}
		}

		/// <summary>
		/// Each of the four known flags is tested and copied on its own. Bits without a listed
		/// counterpart are dropped, and an input with none of these flags gives None.
		/// </summary>
		public static SecurityCapabilities MapSecurityCapabilities(Communication.Base.SMP.NibelungSecurityCapabilities capabilities)
		{
			var result = SecurityCapabilities.None;
			if (capabilities.HasFlag(Communication.Base.SMP.NibelungSecurityCapabilities.RequestBonding))
			{
				result |= SecurityCapabilities.RequestBonding;
			}
			if (capabilities.HasFlag(Communication.Base.SMP.NibelungSecurityCapabilities.RequestMitm))
			{
				result |= SecurityCapabilities.RequestMitm;
			}
			if (capabilities.HasFlag(Communication.Base.SMP.NibelungSecurityCapabilities.RequestLeSecurePairing))
			{
				result |= SecurityCapabilities.RequestLeSecurePairing;
			}
			if (capabilities.HasFlag(Communication.Base.SMP.NibelungSecurityCapabilities.RequestKeypress))
			{
				result |= SecurityCapabilities.RequestKeypress;
			}
			return result;
		}
	}
}
