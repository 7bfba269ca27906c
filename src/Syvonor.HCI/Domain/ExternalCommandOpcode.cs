/*
 * A CommandOpcode subtype that passes its group field, opcode value and name unchanged to its
 * base.
 */
using Syvonor.Communication.Base.HCI;

namespace Syvonor.HCI.Domain
{
    public class ExternalCommandOpcode : CommandOpcode
    {
        public ExternalCommandOpcode(OpcodeGroupField ogf, ushort opcode, string name) : base(ogf, opcode, name)
        {
        }
    }
}
