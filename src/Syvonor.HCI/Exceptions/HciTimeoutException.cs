/*
 * An HciException subtype that can record the opcode of the command involved as OpCodeValue and
 * carries it through serialization under the key "OpCode". Constructors that take no CommandOpcode
 * leave OpCodeValue at 0.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using ExceptionHelpers = Syvonor.Core.ExceptionHelpers;
using Syvonor.Communication.Base.HCI;

#pragma warning disable 1591
namespace Syvonor.HCI.Exceptions
{
    [Serializable]
    public class HciTimeoutException : HciException
    {
        public ushort OpCodeValue { get; }

        #region Constructors
        public HciTimeoutException()
        {
        }
        public HciTimeoutException(string message)
            : base(message)
        {
        }
        public HciTimeoutException(string message, Exception inner)
            : base(message, inner)
        {
        }
        public HciTimeoutException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }
        /// <summary>
        /// Rejects a null opcode only after the base constructor has already run with the formatted
        /// message.
        /// </summary>
        public HciTimeoutException(CommandOpcode opCode, string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
            if (opCode == null) throw new ArgumentNullException(nameof(opCode));
            OpCodeValue = opCode.Value;
        }
        public HciTimeoutException(CommandOpcode opCode, string message)
            : base(message)
        {
            if (opCode == null) throw new ArgumentNullException(nameof(opCode));
            OpCodeValue = opCode.Value;
        }
        #endregion
        protected HciTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Must use the same key that GetObjectData writes; if either side renames it,
            // GetUInt16 finds no entry and deserialization fails.
            OpCodeValue = info.GetUInt16("OpCode");
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Checked before the base call, so a null info fails with ArgumentNullException here.
            if (info == null) throw new ArgumentNullException(nameof(info));
            
            base.GetObjectData(info, context);
            // Stored as ushort so that the constructor's GetUInt16 reads it back unchanged.
            info.AddValue("OpCode", OpCodeValue, typeof(ushort));
        }
     
    }
}
#pragma warning restore 1591
