/*
 * Exception that carries an HCI error code alongside its message, and offers ErrorMessage as a
 * readable form of that code. Only the constructor taking an HciErrorCode sets ErrorCode; the
 * others leave it at the enum default. The code is serialized as one byte under the key ErrorCode.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Syvonor.Communication.Base.HCI;
using Syvonor.Core;
using Syvonor.Core.Domain;

namespace Syvonor.SMP.Exceptions
{
	[Serializable]
	public class SmpDeviceException : SmpException
	{
		private string _errorMessage;

		public HciErrorCode ErrorCode { get; }

		public virtual string ErrorMessage
		{
			[DebuggerStepThrough]
			get
			{
				// Built on first read and cached in _errorMessage; ErrorCode is get-only, so the
				// cached text keeps matching it.
				return _errorMessage ??
				       (_errorMessage = $"{HciErrorCodeMapper.MapErrorCodeToString(ErrorCode)} (0x{ErrorCode:X})");
			}
		}

		public SmpDeviceException()
		{
		}

		public SmpDeviceException(string message) : base(message)
		{
		}

		public SmpDeviceException(HciErrorCode errorCode, string format, params object[] args) : base(
			ExceptionHelpers.SafeStringFormat(format, args))
		{
			ErrorCode = errorCode;
		}

		public SmpDeviceException(string format, params object[] args) : base(
			ExceptionHelpers.SafeStringFormat(format, args))
		{
		}

		public SmpDeviceException(string message, Exception inner) : base(message, inner)
		{
		}

		protected SmpDeviceException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
			// Read as a byte because GetObjectData stores it with that type under the same key.
			ErrorCode = (HciErrorCode) info.GetByte(nameof(ErrorCode));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			base.GetObjectData(info, context);
			info.AddValue(nameof(ErrorCode), (byte) ErrorCode, typeof(byte));
		}
	}
}
