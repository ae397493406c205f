/*
 * Wraps a 64-bit unsigned integer as an identifier with value equality, ordering, hashing, and
 * decimal or hexadecimal text forms. Zero is the invalid value, which is also the default of the
 * struct.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec
{
    [Readable]
    [Serializable]
    public struct GUID : IEquatable<GUID>, IComparable<GUID>, IComparable
    {
        public UInt64 value;

        /// <summary>
        /// Same as default(GUID), whose value is zero.
        /// </summary>
        public static GUID Invalid { get { return default(GUID); } }

        public GUID(GUID other)
        {
            this.value = other.value;
        }

        public GUID(UInt64 _value)
        {
            this.value = _value;
        }

        public static explicit operator UInt64(GUID val)
        {
            return val.value;
        }

        public static explicit operator GUID(UInt64 val)
        {
            return new GUID(val);
        }
        
        public static bool operator ==(GUID lhs, GUID rhs)
        {
            return lhs.value == rhs.value;
        }

        public static bool operator !=(GUID lhs, GUID rhs)
        {
            return !(lhs.value == rhs.value);
        }

        public bool Equals(GUID rhs)
        {
            return value == rhs.value;
        }

        /// <summary>
        /// Any non-GUID argument, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is GUID))
                return false;
            return ((GUID)obj).value == value;
        }

        public int CompareTo(GUID other)
        {
            return value.CompareTo(other.value);
        }

        /// <summary>
        /// A non-GUID argument, including null, sorts as if this value were smaller, returning -1.
        /// </summary>
        public int CompareTo(object other)
        {
            if (!(other is GUID))
                return -1;

            return value.CompareTo(((GUID)other).value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value.ToString();
        }

        /// <summary>
        /// Leading whitespace is skipped and the rest goes to XString.TryParse; on failure or empty
        /// input the result stays Invalid.
        /// </summary>
        public static bool TryParse(string str, out GUID guid)
        {
            guid = Invalid;

            if (string.IsNullOrEmpty(str))
                return false;

            int pos = 0;
            while (pos < str.Length && char.IsWhiteSpace(str[pos]))
            {
                pos++;
            }

            UInt64 index;
            if (!XString.TryParse(str.Substring(pos), out index))
            {
                return false;
            }

            guid = new GUID(index);
            return true;
        }

        /// <summary>
        /// Always 16 lowercase hex digits after 0x, for example 255 gives 0x00000000000000ff, which
        /// ParseHex reads back.
        /// </summary>
        public string ToHexString()
        {
            return string.Format("0x{0:x16}", this.value);
        }

        /// <summary>
        /// Text that cannot be parsed gives Invalid rather than throwing.
        /// </summary>
        public static GUID ParseHex(string guidStr)
        {
            return new GUID(ParseHexUlong(guidStr, GUID.Invalid.value));
        }

        public UInt64 ToUInt64()
        {
            return value;
        }

        public bool IsValid
        {
            get { return value != 0; }
        }

        /// <summary>
        /// Accepts a case-insensitive 0x prefix followed by hex digits, or plain decimal; for
        /// example 0x1F and 0X1f give 31, 31 gives 31, and 1F without a prefix returns
        /// defaultValue.
        /// </summary>
        public static UInt64 ParseHexUlong(string str, UInt64 defaultValue = 0)
        {
            const string hexPrefix = "0x";
            if (!string.IsNullOrEmpty(str))
            {
                UInt64 parsedValue;
                if (string.Compare(hexPrefix, 0, str, 0, hexPrefix.Length, true) == 0 &&
                    UInt64.TryParse(str.Substring(hexPrefix.Length), System.Globalization.NumberStyles.HexNumber, null, out parsedValue))
                {
                    return parsedValue;
                }

                // Prefixed text whose hex part fails also reaches this decimal parse, which
                // rejects the prefix, so defaultValue is returned.
                if (UInt64.TryParse(str, out parsedValue))
                {
                    return parsedValue;
                }
            }

            return defaultValue;
        }
    }
}
