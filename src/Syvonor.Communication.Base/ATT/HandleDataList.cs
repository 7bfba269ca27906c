using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Syvonor.Communication.Base.ATT
{
    /// <summary>
    /// The handle and value of each attribute a read by UUID found, in handle order.
    /// </summary>
    public class HandleDataList : ReadOnlyCollection<HandleDataPair>
    {
        public HandleDataList(IEnumerable<HandleDataPair> items)
            : base((items ?? throw new ArgumentNullException(nameof(items))).ToList())
        {
        }
    }
}
