/*
 * Gives characteristics the shared GATT collection: a read-only snapshot that can be searched by
 * position, Uuid or attribute handle.
 */
using System.Collections.Generic;

namespace Syvonor.GATT.Domain
{
    public class CharacteristicsCollection
        : GattCollection<ICharacteristic>
    {
        #region Constructor

        public CharacteristicsCollection(IEnumerable<ICharacteristic> list)
            : base(list)
        {
        }

        #endregion
    }
}
