/*
 * Holds a uuid as 16 bytes in the reverse of its text order, built from a 2- or 16-byte array or
 * from a hex string. It marks the uuid as short when every byte except indexes 12 and 13 equals
 * BaseUuid. Equality compares all 16 bytes, and hashing goes through ToString. AsCanonicalBytes
 * and ToString emit 2 bytes or 4 hex digits for short values and the full form otherwise.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Syvonor.Core;

namespace Syvonor.GATT.Server
{
    public class BTUUID
    {
        private readonly bool _shortform;
        /// <summary>
        /// Always 16 bytes long; for short values the 16-bit id sits at index 12 (low byte) and
        /// index 13 (high byte).
        /// </summary>
        private readonly byte[] _uuid;

        private static readonly byte[] BaseUuid = {
            // baseUUID
            0xFB, 0x34, 0x9B, 0x5F, 0x80, 0x00, 0x00, 0x80, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// A 2-byte input is copied low byte first into indexes 12 and 13 over a copy of BaseUuid.
        /// A 16-byte input is copied whole and counts as short only if indexes 12 and 13 are the
        /// sole bytes that differ from BaseUuid.
        /// </summary>
        public BTUUID(byte[] leUuid)
        {
            if (leUuid.Length != 2 && leUuid.Length != 16)
            {
                throw new GattParseException("Expected length 2 or 16. Got {0}", leUuid.Length);
            }

            _uuid = new byte[16];

            if (leUuid.Length == 2)
            {
                Array.Copy(BaseUuid, _uuid, 16);
                Array.Copy(leUuid, 0, _uuid, 12, 2);
                _shortform = true;
            }
            else
            {
                Array.Copy(leUuid, _uuid, 16);
                _shortform = BaseUuid.Take(12).SequenceEqual(_uuid.Take(12)) &&
                            BaseUuid.Skip(14).Take(2).SequenceEqual(_uuid.Skip(14).Take(2));
            }
        }

        public BTUUID(string uuid)
        {
            _uuid = new byte[16];

            // The short text form must be exactly "0x" plus four hex digits; for example "0x1234"
            // gives shortId 0x1234, so index 12 gets 0x34 and index 13 gets 0x12.
            if (uuid.StartsWith("0x", StringComparison.Ordinal))
            {
                if (uuid.Length != 6)
                {
                    throw new GattParseException("Expected length 6. Got {0}", uuid.Length);
                }

                var shortId = ushort.Parse(uuid.Substring(2), System.Globalization.NumberStyles.HexNumber);
                Array.Copy(BaseUuid, _uuid, 16);
                _uuid[12] = (byte) (shortId & 0xFF);
                _uuid[13] = (byte) (shortId >> 8);
                _shortform = true;
            }
            else
            {
                // Dashes are removed wherever they appear, so only the count of 32 hex digits is
                // checked, not how they are grouped.
                var normalUuid = uuid.Replace("-", string.Empty); // strip -
                if (normalUuid.Length != 32)
                {
                    throw new GattParseException("Expected length 32. Got {0}", normalUuid.Length);
                }

                // Byte b comes from the hex pair at offset 30 - 2b, so the last pair of the string
                // lands at index 0 and the first pair at index 15.
                for (int b = 0; b < 16; b++)
                {
                    _uuid[b] = byte.Parse(normalUuid.Substring(30 - b*2, 2), System.Globalization.NumberStyles.HexNumber);
                }

                _shortform = BaseUuid.Take(12).SequenceEqual(_uuid.Take(12)) &&
                            BaseUuid.Skip(14).Take(2).SequenceEqual(_uuid.Skip(14).Take(2));
            }
        }

        /// <summary>
        /// Short values yield 2 bytes with the low byte first; other values yield a new 16-byte
        /// array, so callers cannot change _uuid through the result.
        /// </summary>
        public byte[] AsCanonicalBytes()
        {
            if (_shortform)
            {
                return _uuid.Skip(12).Take(2).ToArray();
            }

            return _uuid.ToArray();

        }

        public bool IsShort
        {
            get { return _shortform; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            var other = obj as BTUUID;
            return other != null && Equals(other);
        }

        /// <summary>
        /// Stays consistent with Equals because equal byte arrays always format to equal strings.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        protected bool Equals(BTUUID other)
        {
            if (ReferenceEquals(other, null)) return false;
            return _uuid.SequenceEqual(other._uuid);
        }

        /// <summary>
        /// Goes through object.Equals, which handles null on either side before it calls the
        /// override.
        /// </summary>
        public static bool operator ==(BTUUID left, BTUUID right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(BTUUID left, BTUUID right)
        {
            return !Equals(left, right);
        }

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            // The high byte is printed first, so the "0x1234" example comes back as "0x1234", in
            // lowercase hex.
            if (_shortform)
            {
                return string.Format("0x{1:x2}{0:x2}", _uuid[12], _uuid[13]);
            }
            
            // Format indexes run from 15 down to 0, which undoes the reversal done by the string
            // constructor and gives 8-4-4-4-12 hex digit groups.
            return string.Format("{15:x2}{14:x2}{13:x2}{12:x2}-{11:x2}{10:x2}-{9:x2}{8:x2}-{7:x2}{6:x2}-{5:x2}{4:x2}{3:x2}{2:x2}{1:x2}{0:x2}",
                _uuid[0], _uuid[1], _uuid[2], _uuid[3], _uuid[4], _uuid[5], _uuid[6], _uuid[7], _uuid[8], _uuid[9], _uuid[10], _uuid[11], _uuid[12], _uuid[13], _uuid[14], _uuid[15]);
        }
    }
}
