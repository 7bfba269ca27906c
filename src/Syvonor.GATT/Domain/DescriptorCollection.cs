/*
 * Specialises the shared GATT collection for descriptors and only passes the sequence on to the
 * base.
 */
using System.Collections.Generic;

namespace Syvonor.GATT.Domain
{
    public class DescriptorCollection
        : GattCollection<IDescriptor>
    {
        #region Constructor

        public DescriptorCollection(IEnumerable<IDescriptor> list)
            : base(list)
        {
        }

        #endregion
    }
}
