/*
 * Exception for a failed HCI command that can carry the command's opcode as a ushort. Constructors
 * that take a CommandOpcode reject null and copy its Value, while the others leave OpCodeValue at
 * 0. The value survives serialization because GetObjectData writes it and the protected
 * constructor reads it back under the same key.
 */
using System;
using Syvonor.Core;
using System.Runtime.Serialization;

namespace Syvonor.Communication.Base.HCI
{
    [Serializable]
    public class HciCommandException : HciException
    {
        #region Properties
        public ushort OpCodeValue { get; }
        #endregion

        #region Constructors
        public HciCommandException()
        {
        }

        public HciCommandException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The message is formatted in the base call before opCode is checked for null.
        /// </summary>
        public HciCommandException(CommandOpcode opCode, string format, params object[] args)
            : base(string.Format(format, args))
        {
            if (opCode == null)
                throw new ArgumentNullException("opCode");

            OpCodeValue = opCode.Value;
        }

        public HciCommandException(string format, params object[] args)
            : base(ExceptionHelpers.SafeStringFormat(format, args))
        {
        }

        public HciCommandException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public HciCommandException(CommandOpcode opCode, string message, Exception inner)
            : base(message, inner)
        {
            if (opCode == null)
                throw new ArgumentNullException("opCode");

            OpCodeValue = opCode.Value;
        }

        protected HciCommandException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            OpCodeValue = info.GetUInt16("OpCode");
        }
        #endregion

        #region Overrides
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            base.GetObjectData(info, context);
            // Written under the key that the serialization constructor reads, so changing the key
            // on one side alone breaks deserialization.
            info.AddValue("OpCode", OpCodeValue, typeof(ushort));
        }
        #endregion
    }
}
