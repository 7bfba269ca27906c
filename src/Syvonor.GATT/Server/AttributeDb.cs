/*
 * Keeps one subscription option per attribute handle and stores only options other than Disable,
 * so a missing handle and Disable mean the same thing to readers.
 */
using System.Collections.Generic;
using Syvonor.Core.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT.Server
{
    public class AttributeDb
    {
        private readonly Dictionary<AttributeHandle, SubscribeOptions> _attributeDb;

        public AttributeDb()
        {
            _attributeDb = new Dictionary<AttributeHandle, SubscribeOptions>();
        }

        /// <summary>
        /// Removing before adding lets a repeat call replace the old option instead of throwing on
        /// a duplicate key; subscribing with Disable only deletes the entry.
        /// </summary>
        public void Subscribe(AttributeHandle handle, SubscribeOptions opt)
        {
            if (_attributeDb.ContainsKey(handle))
            {
                _attributeDb.Remove(handle);
            }

            if (opt != SubscribeOptions.Disable) // we do not have to add if disable, saving memory
            {
                _attributeDb.Add(handle, opt);
            }
        }

        /// <summary>
        /// Unknown handles report Disable, which matches how Subscribe drops Disable entries.
        /// </summary>
        public SubscribeOptions GetOption(AttributeHandle attributeHandle)
        {
            if (!_attributeDb.ContainsKey(attributeHandle))
            {
                return SubscribeOptions.Disable;
            }

            return _attributeDb[attributeHandle];
        }

        public override string ToString()
        {
            return _attributeDb.ToDebugString();
        }
    }
}
