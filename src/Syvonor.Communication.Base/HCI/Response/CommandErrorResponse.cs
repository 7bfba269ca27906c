/*
 * Represents a failed command as a response, recording the command opcode, a required message and
 * an optional exception. It passes a fixed status byte of 0xff and null to the base response.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syvonor.Core.Domain;

namespace Syvonor.Communication.Base.HCI.Response
{
    [ExcludeFromCodeCoverage]
    public class CommandErrorResponse : CommandResponseBase
    {
        public string Message { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Both message and exception are required here, and a null for either throws
        /// ArgumentNullException before anything is stored.
        /// </summary>
        public CommandErrorResponse(CommandOpcode command, string message, Exception exception)
            : base(command, (byte)0xff , null)
        {
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        /// <summary>
        /// Takes a message only, and a null message still throws.
        /// </summary>
        public CommandErrorResponse(CommandOpcode command, string message)
            : base(command, (byte)0xff, null)
        {
            // This overload leaves Exception null, so consumers must allow for a null Exception.
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }


        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // The label uses the name CommandExecutionException, not this class's name.
            return $"CommandExecutionException: [{nameof(Message)}: {Message}, {nameof(Exception)}: {Exception}]";
        }
    }
}
