/*
 * Response that carries a command opcode and status, given as a raw byte or HciErrorCode, and
 * always passes null for the base's third argument.
 */
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
	[ExcludeFromCodeCoverage]
	public class CommandStatusResponse : CommandResponseBase
	{
		public CommandStatusResponse(CommandOpcode command, byte status) : base(command, status, null) {}
		public CommandStatusResponse(CommandOpcode command, HciErrorCode status) : base(command, status, null) {}
		/// <summary>
		/// This overload also hands a connection handle value to the base.
		/// </summary>
		public CommandStatusResponse(CommandOpcode command, byte status, int connectionHandleValue) : base(command, status, null, connectionHandleValue) {}
	}
}
