using System;
using System.Collections.Generic;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI
{
	/// <summary>
	/// Maps HCI status bytes to readable text. The table is static and never written after type
	/// initialization, so concurrent reads need no locking.
	/// </summary>
	public static class HciErrorCodeMapper
	{
		#region constants
		/// <summary>
		/// The unknown-code text shows the value in hex, e.g. 0x46 gives "Unknown HCI Error
		/// (0x46)".
		/// </summary>
		private const string UnknownErrorCodeString = "Unknown HCI Error (0x{0:X})";
		public const string ConnectionTerminatedByLocalHostMessage = "Connection Terminated By Local Host";
		#endregion

		#region private members

		/// <summary>
		/// Keys are raw status bytes. 0xff is a local code for failures that never came from the
		/// controller, and CommandErrorResponse uses it. Several codes map to the text "Reserved",
		/// so a message is not unique to one code.
		/// </summary>
		private static readonly Dictionary<byte, string> ErrorCodeToMessageMap = new Dictionary<byte, string>()
		{
			{0, "Success"},
			{1, "Unknown HCI command"},
			{2, "Unknown Connection Identifier"},
			{3, "Hardware Failure"},
			{4, "Page Timeout"},
			{5, "Authentication Failure"},
			{6, "PIN or Key Missing"},
			{7, "Memory Capacity Exceeded"},
			{8, "Connection Timeout"},
			{9, "Connection Limit Exceeded"},
			{10, "Synchronous Connection Limit to Device Exceeded"},
			{11, "ACL Connection Already Exists"},
			{12, "HCI Command Disallowed"},
			{13, "Connection Rejected Due to Limited Resources"},
			{14, "Connection Rejected Due to Security Reasons"},
			{15, "Connection Rejected Due to Unacceptable BD_ADDR"},
			{16, "Connection Accept Timeout Exceeded"},
			{17, "Unsupported Feature or Parameter Value"},
			{18, "Invalid HCI Command Parameters"},
			{19, "Remote User Terminated Connection"},
			{20, "Remote Device Terminated Connection due to Low Resources"},
			{21, "Remote Device Terminated Connection due to Power Off"},
			{22, ConnectionTerminatedByLocalHostMessage},
			{23, "Repeated Attempts"},
			{24, "Pairing Not Allowed"},
			{25, "Unknown LMP PDU"},
			{26, "Unsupported Remote Feature / Unsupported LMP Feature"},
			{27, "SCO Offset Rejected"},
			{28, "SCO Interval Rejected"},
			{29, "SCO Air Mode Rejected"},
			{30, "Invalid LMP Parameters / Invalid LL Parameters"},
			{31, "Unspecified Error"},
			{32, "Unsupported LMP Parameter Value / Unsupported LL Parameter Value"},
			{33, "Role Change Not Allowed"},
			{34, "LMP Response Timeout / LL Response Timeout"},
			{35, "LMP Error Transaction Collision"},
			{36, "LMP PDU Not Allowed"},
			{37, "Encryption Mode Not Acceptable"},
			{38, "Link Key cannot be Changed"},
			{39, "Requested QoS Not Supported"},
			{40, "Instant Passed"},
			{41, "Pairing With Unit Key Not Supported"},
			{42, "Different Transaction Collision"},
			{43, "Reserved"},
			{44, "QoS Unacceptable Parameter"},
			{45, "QoS Rejected"},
			{46, "Channel Classification Not Supported"},
			{47, "Insufficient Security"},
			{48, "Parameter Out Of Mandatory Range"},
			{49, "Reserved"},
			{50, "Role Switch Pending"},
			{51, "Reserved"},
			{52, "Reserved Slot Violation"},
			{53, "Role Switch Failed"},
			{54, "Extended Inquiry Response Too Large"},
			{55, "Secure Simple Pairing Not Supported By Host"},
			{56, "Host Busy - Pairing"},
			{57, "Connection Rejected due to No Suitable Channel Found"},
			{58, "Controller Busy"},
			{59, "Unacceptable Connection Parameters"},
			{60, "Directed Advertising Timeout"},
			{61, "Connection Terminated due to MIC Failure"},
			{62, "Connection Failed to be Established"},
			{63, "MAC Connection Failed"},
			{64, "Coarse Clock Adjustment Rejected but Will Try to Adjust Using Clock Dragging"},
			{65, "Type0 Submap Not Defined"},
			{66, "Unknown Advertising Identifier"},
			{67, "Limit Reached"},
			{68, "Operation Cancelled by Host"},
			{69, "Packet Too Long"},
			// Custom error code mapping.
			{0xff, "Custom General Failure"},
		};

		#endregion

		#region public methods

		/// <summary>
		/// Returns true if the specified <paramref name="errorCode"/> is known, i.e. found in the mapping table. 
		/// </summary>
		public static bool IsKnownErrorCode(byte errorCode)
		{
			return ErrorCodeToMessageMap.ContainsKey(errorCode);
		}

		/// <summary>
		/// Returns true if the specified <paramref name="errorCode"/> is known, i.e. found in the mapping table. 
		/// </summary>
		public static bool IsKnownErrorCode(HciErrorCode errorCode)
		{
			// The enum is cast to byte, so an enum value above 255 would be truncated before the
			// lookup.
			return ErrorCodeToMessageMap.ContainsKey((byte)errorCode);
		}

		/// <summary>
		/// Returns the HCI Status Enum message description mapped to the actual value received in the message.
		/// For an unknown value, this function returns the unknown message
		/// </summary>
		/// <param name="errorCode">Status value</param>
		/// <returns>Mapped HCI Status Enum message</returns>
		public static string MapErrorCodeToString(HciErrorCode errorCode)
		{
			string mappedString;

			if (!ErrorCodeToMessageMap.TryGetValue((byte)errorCode, out mappedString))
			{
				// If the enum type has no name for this value, format hex prints the numeric
				// value; if it does have a name, hex formatting of an enum still prints the
				// number, not the name.
				return string.Format(UnknownErrorCodeString, errorCode);
			}

			return mappedString;
		}

		/// <summary>
		/// Returns the HCI Status Enum message description mapped to the actual value received in the message.
		/// For an unknown value, this function returns the unknown message
		/// </summary>
		/// <param name="errorCode">Status value</param>
		/// <returns>Mapped HCI Status Enum message</returns>
		public static string MapErrorCodeToString(byte errorCode)
		{
			string mappedString;

			if (!ErrorCodeToMessageMap.TryGetValue(errorCode, out mappedString))
			{
				// Unmapped bytes, e.g. 70, give "Unknown HCI Error (0x46)" rather than throwing.
				return string.Format(UnknownErrorCodeString, errorCode);
			}

			return mappedString;
		}

		/// <summary>
		/// Gets all the known HCI error codes.
		/// </summary>
		/// <returns>Collection of Tuple HCI error code and respective error code string</returns>
		public static IEnumerable<Tuple<HciErrorCode, string>> GetAllHciErrorCodes()
		{
			// Order follows Dictionary enumeration, which is not guaranteed to match insertion
			// order, so sort the results if order matters.
			foreach (var mapEntry in ErrorCodeToMessageMap)
			{
				// Every key, including 0xff, is cast to HciErrorCode whether or not the enum
				// defines a member for it.
				yield return new Tuple<HciErrorCode, string>((HciErrorCode)mapEntry.Key, mapEntry.Value);
			}
		}
		#endregion
	}
}
