/*
 * Base for GATT entities holding a required UUID and a settable handle, with a display name looked
 * up once from the GATT name table and then cached.
 */
using JetBrains.Annotations;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.GATT.Domain {
    public abstract class GattEntityBase {
        private string _mappedName;

        public Uuid Uuid { get; }

        public AttributeHandle Handle { get; set; }

        protected GattEntityBase(AttributeHandle handle, Uuid uuid) {
            Handle = handle;
            Uuid = uuid ?? throw new System.ArgumentNullException(nameof(uuid));
        }

        /// <summary>
        /// The first call stores the lookup result; an unknown UUID yields and caches its string
        /// form instead of a table name.
        /// </summary>
        public virtual string TryGetKnownName() =>
            _mappedName ?? (_mappedName = GattConsts.GetNameFromUuid(Uuid));
    }
}
