namespace Syvonor.CPD
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A collection of electronic labels stored on a Nibelung (CPD) device (or Thundera Solo).
    /// </summary>
    public class ElectronicLabelCollection : IElectronicLabelCollection
    {
        private readonly List<string> _labels;
        /// <summary>
        /// Fields are positional: index 0 is the model, 1 the FCC id, 2 the IC id; a missing entry
        /// reads as null.
        /// </summary>
        public string Model => GetElectronicLabelField( 0 );
        public string Fcc => GetElectronicLabelField( 1 );
        public string Ic => GetElectronicLabelField( 2 );

        /// <summary>
        /// A value indicating the format version read from the device.
        /// </summary>
        public ushort EccFormatVersion { get; }

        public ElectronicLabelCollection(IEnumerable<string> labels, ushort eccFormatVersion)
        {
            if (labels == null)
                throw new ArgumentNullException(nameof(labels));

            // Copied to a list so later changes to the caller's sequence do not alter the stored
            // labels.
            _labels = labels.ToList();
            EccFormatVersion = eccFormatVersion;
        }

        public int Count => _labels.Count;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _labels.GetEnumerator();
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _labels.GetEnumerator();
        }

        private string GetElectronicLabelField(int index)
        {
            if (_labels.Count <= index)
                return null;
            return _labels[index];
        }
    }
}
