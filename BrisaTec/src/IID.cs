/*
 * Wraps a 32-bit id with 0 as the invalid value, adding equality, ordering operators, hashing and
 * an in-place Increment over the raw uint. Unlike DBID, comparing with a non-IID object throws
 * instead of returning -1.
 */
using System;

namespace BrisaTec
{
    [Serializable]
    [Readable]
    public struct IID : IEquatable<IID>, IComparable<IID>, IComparable
    {
        public uint value;

        public static IID Invalid => new IID();

        // Copy constructor.
        public IID(IID other)
        {
            this.value = other.value;
        }

        public IID(uint _value)
        {
            this.value = _value;
        }

        // Type-cast to uint.
        public static explicit operator uint(IID val)
        {
            return val.value;
        }

        // Type-cast to this.
        public static explicit operator IID(uint val)
        {
            return new IID(val);
        }

        //Equality comparison
        public static bool operator ==(IID lhs, IID rhs)
        {
            return lhs.value == rhs.value;
        }

        public static bool operator !=(IID lhs, IID rhs)
        {
            return !(lhs.value == rhs.value);
        }

        public static bool operator <(IID lhs, IID rhs)
        {
            return lhs.value < rhs.value;
        }

        public static bool operator >(IID lhs, IID rhs)
        {
            return lhs.value > rhs.value;
        }

        public bool Equals(IID rhs)
        {
            return this.value == rhs.value;
        }

        public override bool Equals(Object obj)
        {
            if (!(obj is IID))
            {
                return false;
            }
            return ((IID)obj).value == this.value;
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }

        public override string ToString()
        {
            return this.value.ToString();
        }

        public bool IsValid => value != 0;

        /// <summary>
        /// Changes this struct only, so calling it on a copy, such as a property's returned value,
        /// leaves the original unchanged; in an unchecked context 0xFFFFFFFF wraps to 0, which
        /// IsValid reports as invalid.
        /// </summary>
        public void Increment() { ++value; }

        public int CompareTo(IID other)
        {
            // Gives 1, 0 or -1 by raw value, e.g. 5 against 3 returns 1 and 3 against 3 returns 0.
            if (this.value >= other.value)
            {
                return this.value > other.value ? 1 : 0;
            }
            return -1;
        }

        public int CompareTo(Object obj)
        {
            if (!(obj is IID))
            {
                // Null also takes this path.
                throw new Exception("CompareTo() object for IID");
            }
            return CompareTo((IID)obj);
        }
    }
}
