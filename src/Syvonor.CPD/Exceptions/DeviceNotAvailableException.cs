/*
 * Exception for a device that cannot be used, tagged with a NotAvailableReason. Constructors given
 * only a reason take their message from MapReasonToMessage. The reason is serialized as a UInt16
 * under "Reason" and restored by the protected constructor.
 */
using System;
using System.Runtime.Serialization;
using Syvonor.Core;


namespace Syvonor.CPD.Exceptions
{
	/// <summary>
	/// Thrown when a device is not available
	/// </summary>
	[Serializable]
	public class DeviceNotAvailableException : CPDException
	{
		/// <summary>
		/// Reason why the device is not available
		/// </summary>
		public NotAvailableReason Reason { get; }

		/// <summary>
		/// Reason stays at its default, None.
		/// </summary>
		public DeviceNotAvailableException()
		{
		}

		/// <summary>
		/// For example, DeviceAlreadyInUse yields the message "Device already in use".
		/// </summary>
		public DeviceNotAvailableException(NotAvailableReason reason)
		: this(reason, MapReasonToMessage(reason))
		{
		}


		public DeviceNotAvailableException(NotAvailableReason reason, Exception inner)
		: this(reason, MapReasonToMessage(reason), inner)
		{
		}

		public DeviceNotAvailableException(NotAvailableReason reason, string message)
		: base(message)
		{
			Reason = reason;
		}

		public DeviceNotAvailableException(NotAvailableReason reason, string message, Exception inner)
		: base(message, inner)
		{
			Reason = reason;
		}

		protected DeviceNotAvailableException(SerializationInfo info, StreamingContext context) 
			: base(info, context)
		{
			// Reads back the UInt16 that GetObjectData stores under the same key.
			Reason = (NotAvailableReason)info.GetUInt16("Reason");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			base.GetObjectData(info, context);
			info.AddValue("Reason", (UInt16)this.Reason, typeof(UInt16));
		}

		/// <summary>
		/// Any reason without its own case, including None and unnamed numeric values, maps to
		/// "Generic error".
		/// </summary>
		public static string MapReasonToMessage(NotAvailableReason reason)
		{
			switch (reason)
			{
				case NotAvailableReason.DeviceNotFound:
					return "Device not found";
				case NotAvailableReason.DeviceAlreadyInUse:
					return "Device already in use";
				case NotAvailableReason.DeviceIsInvalid:
					return "Device is invalid";
				case NotAvailableReason.NoLEDControls:
					return "Device does not have LED control";
				default:
					return "Generic error";
			}
		}

		/// <summary>
		/// Values run None = 0 then 1 to 4 in declared order; since they are serialized as numbers,
		/// reordering members changes what stored exceptions mean.
		/// </summary>
		public enum NotAvailableReason
		{
			None = 0,
			DeviceNotFound,
			DeviceAlreadyInUse,
			DeviceIsInvalid,
			NoLEDControls
		}
	}
}
