/*
 * Wraps a 64-bit database id whose top 3 bits hold a Class and whose lower bits hold a counter
 * value. One static Generator is created once by Init. It hands out ids by OR-ing the class bits
 * onto a counter that it increments atomically. Init must run before either static Generate
 * overload, because both use the generator directly. Equality, ordering and hashing all work on
 * the raw value, and 0 is the invalid id.
 */
using System;
using System.Threading;
using BrisaTec.Util;

namespace BrisaTec
{
    [Serializable]
    [Readable]
    public struct DBID : IEquatable<DBID>, IComparable<DBID>, IComparable
    {
        /// <summary>
        /// Packed value: bits 61-63 are the Class, bits 0-46 the incrementor, and bits 0-60 are
        /// what GetHostAndIncrementor returns.
        /// </summary>
        public ulong value;
        
        private static readonly object generatorLock = new object();
        private static Generator generator;

        /// <summary>
        /// The default struct, value 0, which IsValid reports as invalid.
        /// </summary>
        public static DBID Invalid => new DBID();

        // Copy constructor.
        public DBID(DBID other)
        {
            this.value = other.value;
        }

        public DBID(ulong _value)
        {
            this.value = _value;
        }

        // Type-cast to integer.
        public static explicit operator ulong(DBID val)
        {
            return val.value;
        }

        public static explicit operator DBID(ulong val)
        {
            return new DBID(val);
        }

        //Equality comparison
        public static bool operator ==(DBID lhs, DBID rhs)
        {
            return lhs.value == rhs.value;
        }

        public static bool operator !=(DBID lhs, DBID rhs)
        {
            return !(lhs.value == rhs.value);
        }

        public bool Equals(DBID rhs)
        {
            return this.value == rhs.value;
        }

        public override bool Equals(Object obj)
        {
            if (!(obj is DBID))
            {
                return false;
            }
            return ((DBID)obj).value == this.value;
        }

        public int CompareTo(DBID other)
        {
            return value.CompareTo(other.value);
        }
        public int CompareTo(Object other)
        {
            // Any non-DBID object, null included, gives -1, so this DBID orders before it.
            if (!(other is DBID))
            {
                return -1;
            }
            return value.CompareTo(((DBID)other).value);
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }

        public override string ToString()
        {
            return this.value.ToString();
        }
        
        public string ToHexString()
        {
            // Always "0x" plus 16 lowercase hex digits, e.g. value 255 gives 0x00000000000000ff.
            return string.Format("0x{0:x16}", value);
        }

        public static DBID ParseHex(string guidStr)
        {
            return new DBID(GUID.ParseHexUlong(guidStr, DBID.Invalid.value));
        }

        public static bool TryParse(string str, out DBID value)
        {
            // Set before parsing so the out value is Invalid (0) whenever false is returned.
            value = Invalid;
            ulong i;
            if (!XString.TryParse(str, out i))
            {
                return false;
            }
            value = new DBID(i);
            return true;
        }

        //The DBID is a combination of a timestamp from the seed time and a local incrementor.
        public bool IsValid => value != 0;

        /// <summary>
        /// Looks only at the low 47 bits and ignores the class, so 0 (Invalid) also counts as true,
        /// as do counters 1 through 4.
        /// </summary>
        public bool IsMob => GetIncrementor() <= 4;

        public enum Class
        {
            Other = 0,
            Player = 1,
            Card = 2,
            Deck = 3,
            Game = 4,
            Event = 5
        }

        //The 3 high bits determine the value class
        public Class GetClass()
        {
            // The shift leaves only the top 3 bits, a value from 0 to 7, and 6 and 7 have no named
            // member; e.g. 0x4000000000000005 gives 2 (Card).
            return (Class)(value >> 61);
        }

        //The 47 low bits encode increments
        public ulong GetIncrementor()
        {
            // Keeps bits 0-46, so 0x4000000000000005 gives 5.
            return value & 0x00007FFF_FFFFFFFF;
        }

        public ulong GetHostAndIncrementor()
        {
            // Clears only the 3 class bits.
            return value & 0x1FFFFFFF_FFFFFFFF;
        }

        private class Generator
        {
            long incrementor;

            /// <summary>
            /// The counter starts at the whole seconds elapsed since a fixed UTC date, so a
            /// generator created later starts from a higher number.
            /// </summary>
            public Generator(int hostId)
            {
                // Jan
                incrementor = (long)(DateTime.UtcNow - new DateTime(2017, 01, 01)).TotalSeconds;
            }

            public DBID Generate(Class idclass)
            {
                // E.g. Card (2) shifted by 61 is 0x4000000000000000.
                long c = ((long)idclass) << 61;
                // The increment is atomic, so concurrent Generate calls on one generator each
                // get their own value.
                long inc = Interlocked.Increment(ref incrementor);

                // The OR keeps both parts intact while the counter stays below bit 61; counter 5
                // with Card gives 0x4000000000000005.
                return new DBID((ulong)(c | inc));
            }

            public DBID Generate(Class idclass, int value)
            {
                long c = ((long)idclass) << 61;
                // The given value fills the low bits with no counter involved, so the same class
                // and value always produce the same id.
                ulong i = (ulong)value;
                return new DBID((ulong)c | i);
            }
        }

        public static void Init(int hostId)
        {
            // Double-checked locking: the unlocked test skips the lock once the generator exists,
            // and the second test inside the lock keeps two racing callers from both creating one;
            // later calls do nothing.
            if (generator == null)
            {
                lock (generatorLock)
                {
                    if (generator == null)
                    {
                        generator = new Generator(hostId);
                    }
                }
            }
        }

        public static DBID Generate(Class idclass = Class.Other)
        {
            return generator.Generate(idclass);
        }

        public static DBID Generate(Class idclass, int id)
        {
            return generator.Generate(idclass, id);
        }
    }
}
