using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.HCI.Events;
using Syvonor.Communication.Base.L2CAP;
using Syvonor.Core.Domain;
using System;

namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// This interafce define the expected behavior for a BLE package reader
	/// </summary>
	public interface IBlePackageReader
	{
		/// <summary>
		/// Action that will be called when reading of a new package begins
		/// </summary>
		Action BeginNewPackageRead { get; set; }

		/// <summary>
		/// Delegate to be implemented by a concrete manager class to read bytes from the BLE device
		/// </summary>
		ReadFromDeviceDelegate ReadFromDeviceCallback { get; set; }

		/// <summary>
		/// Delegate that will be called for each L2CAP package that is received from the BLE device
		/// </summary>
		L2CAPDataReceivedDelegate ProcessL2CapData { get; set; }

		/// <summary>
		/// Delegate that will be called for each HCI event that is received from the BLE device
		/// </summary>
		HCIEventReceivedDelegate ProcessHciEvent { get; set; }

		/// <summary>
		/// Delegate that will be called for each LE Meta Event that is received from the BLE device
		/// </summary>
		HCILeMetaEventReceivedDelegate ProcessHciLeMetaEvent { get; set; }

		/// <summary>
		///  Delegate that will be called for each HCI Security Manager Response event that is received from the BLE device
		/// </summary>
		HCISMCommandResponseReceivedDelegate ProcessHciSMResponse { get; set; }

		/// <summary>
		/// Starts a thread that continously reads and processes data.
		/// This should be started once the Connect() has successfully been called
		/// </summary>
		void ReadAndProcessData();		
	}
}
