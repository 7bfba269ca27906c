/*
 * Specialises the shared GATT collection for services and only passes the sequence on to the base.
 */
using System.Collections.Generic;

namespace Syvonor.GATT.Domain
{
    public class ServiceCollection
        : GattCollection<IService>
    {
        #region Constructor

        public ServiceCollection(IEnumerable<IService> list)
            : base(list)
        {
        }

        #endregion
    }
}
