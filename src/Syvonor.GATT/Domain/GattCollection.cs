/*
 * Base for the read-only GATT collections. It copies the given sequence once into a private list
 * and offers lookup by position, by Uuid or by attribute handle. Because of that copy, later
 * changes to the source sequence are not seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syvonor.Core.Domain;
using Syvonor.Domain;

namespace Syvonor.GATT.Domain
{
    public abstract class GattCollection<T>
        : IReadOnlyCollection<T>
        where T : IGattEntityBase
    {
        #region Fields

        private readonly List<T> _list;

        #endregion

        /// <summary>
        /// A null source gives an empty collection instead of throwing.
        /// </summary>
        protected GattCollection(IEnumerable<T> list)
        {
            if (list == null)
            {
                _list = new List<T>();
            }
            else
            {
                _list = list.ToList();
            }
        }

        #region Indexers

        public T this[Uuid id]
        {
            get
            {
                if (id == null)
                    throw new ArgumentNullException(nameof(id));

                // When Uuids repeat, the first match wins; with no match it returns default(T),
                // which is null for reference types.
                return _list.FirstOrDefault(e => e.Uuid == id);
            }
        }

        public T this[int index]
        {
            get
            {
                // An index outside 0 to Count minus 1 throws from the underlying List.
                return _list[index];
            }
        }

        public T this[AttributeHandle handle]
        {
            get
            {
                // Unlike the Uuid indexer there is no null check here; the first matching handle
                // wins, and no match returns default(T).
                return _list.FirstOrDefault(e => e.Handle == handle);
            }
        }

        #endregion

        #region IReadOnlyCollection<T> Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        #endregion
    }
}
