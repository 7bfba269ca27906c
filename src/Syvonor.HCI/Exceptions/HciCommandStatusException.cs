using Syvonor.Communication.Base.HCI;
using Syvonor.Core.Domain;
using System;
using System.Runtime.Serialization;
using System.Security;
using ExceptionHelpers = Syvonor.Core.ExceptionHelpers;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    /// <summary>
    /// Carries the failing command's opcode and status. Only the parameterless and message-only
    /// constructors leave OpCodeValue at 0 and Status at its default.
    /// </summary>
    [Serializable]
    public class HciCommandStatusException : HciException
    {
        public ushort OpCodeValue { get; }

        /// <summary>
        /// The command status return in the command complete event
        /// </summary>
        public HciErrorCode Status { get; }

        #region Constructors
        /// <summary>Initializes a new instance of the <see cref="HciCommandStatusException"/> class.</summary>
        public HciCommandStatusException()
        {
        }
        /// <summary>Initializes a new instance of the <see cref="HciCommandStatusException"/> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public HciCommandStatusException(string message)
            : base(message)
        {
        }
        /// <summary>Initializes a new instance of the <see cref="HciCommandStatusException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) if no inner exception is specified.</param>
        public HciCommandStatusException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// The default message formats the enum. For example, a status with a named member reads
        /// "Command Complete Event Error: " followed by that name, while an undefined value shows
        /// its number.
        /// </summary>
        public HciCommandStatusException(CommandOpcode opCode, HciErrorCode status) : this(opCode, status, 
            string.Format("Command Complete Event Error: {0}", status))
        {
        }
        
        public HciCommandStatusException(CommandOpcode opCode, HciErrorCode status, string message)
            : base(message)
        {
            // The base constructor has already run when this check throws.
            if (opCode == null) throw new ArgumentNullException(nameof(opCode));
            
            // Only the ushort value is kept, and that is what GetObjectData writes.
            OpCodeValue = opCode.Value;
            Status = status;
        }
        
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="HciCommandStatusException" /> class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected HciCommandStatusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Keys and types must match GetObjectData. Status goes out as a byte and is cast back,
            // and OpCode uses the same key as HciTimeoutException.
            OpCodeValue = info.GetUInt16("OpCode");
            Status = (HciErrorCode)info.GetByte(nameof(Status));
        }
        /// <summary>When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with information about the exception.</summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info" /> parameter is null.</exception>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            base.GetObjectData(info, context);
            // The key is "OpCode", not nameof(OpCodeValue). The deserializing constructor reads
            // this exact string.
            info.AddValue("OpCode", OpCodeValue, typeof(ushort));
            info.AddValue(nameof(Status), (byte)Status, typeof(byte));
        }
    }
}
#pragma warning restore 1591
