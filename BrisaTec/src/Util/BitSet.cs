/*
 * Stores bit sequences in two forms: BitSet, a resizable set that packs bit i into word i / 64 at
 * position i % 64, and BitSet64, a single 64-bit value type. BitSet sizes its word array to
 * ceil(size / 64) through getBitReq. SetAll, Not, Or and Xor, and shrinking through Length or
 * Resize, mask the last word so the bits past size stay clear. BitSetCustomJsonSerializer reads
 * and writes a BitSet64 as JSON, either as a quoted hex mask with a 0x prefix or as enum member
 * names joined by '|', where each set bit i stands for the member whose value is i.
 */
using System;
using System.Text;

namespace BrisaTec.Util
{
	public class BitSet
	{
		/// <summary>
		/// Packed words: bit i is bit i % 64 of bits[i / 64], so index 70 is bit 6 of bits[1].
		/// </summary>
		[SerializeToJson]
		private ulong[] bits;

		/// <summary>
		/// Logical bit count. It may be less than bits.Length * 64, and the masking operations keep
		/// the spare high bits of the last word clear.
		/// </summary>
		[SerializeToJson]
		private int size;

		/// <summary>
		/// Leaves bits null and size zero; Resize counts a null array as zero words.
		/// </summary>
		private BitSet()
		{
		}

		public BitSet ( int count )
		{
			size = count;

			// getBitReq rounds up, so count 65 allocates 2 words. A new array is all zero, so no
			// bit starts set.
			bits = new ulong[getBitReq ( size )];
		}

		public BitSet ( int count, bool value )
		{
			size = count;

			bits = new ulong[getBitReq ( size )];

			// Only the true case needs work, because the new words are already zero.
			if ( value )
			{
				SetAll ( value );
			}
		}

		public BitSet ( BitSet other )
		{
			size = other.size;
			// Cloning the array gives this set its own words, so later changes to either set do
			// not reach the other.
			bits = (ulong[])other.bits.Clone ( );
		}

		public BitSet ( bool[] values )
		{
			size = values.Length;
			bits = new ulong[getBitReq ( size )];

			for ( int ii = 0; ii < values.Length; ++ii )
			{
				if ( values[ii] )
				{
					Set ( ii );
				}
			}
		}

		public BitSet ( byte[] values )
		{
			size = values.Length * 8;
			bits = new ulong[getBitReq ( size )];

			for ( int ii = 0; ii < values.Length; ++ii )
			{
				// Byte ii lands in word ii / 8 at bit offset (ii % 8) * 8, so bytes are packed
				// low-first; e.g. values[9] fills bits 8 to 15 of bits[1].
				bits[ii / 8] |= ( (ulong)values[ii] << ((ii % 8) * 8) );
			}
		}

		public BitSet ( uint[] values )
		{
			size = values.Length * 32;
			bits = new ulong[getBitReq ( size )];
			for ( int ii = 0; ii < values.Length; ++ii )
			{
				// Each uint fills half a word: an even index fills the low 32 bits of word ii / 2
				// and an odd index fills the high 32 bits.
				bits[ii / 2] |= ( (ulong)values[ii] << ((ii % 2) * 32) );
			}
		}

		public BitSet ( ulong[] values )
		{
			size = values.Length * 64;
			bits = new ulong[values.Length];

			for ( int ii = 0; ii < values.Length; ++ii )
			{
				// The target array is freshly zeroed, so OR-ing copies each word unchanged.
				bits[ii] |= values[ii];
			}
		}

		public int Count
		{
			get
			{
				return size;
			}
		}

		public bool this [int index]
		{
			get { return Get ( index ); }
			set { Set ( index, value ); }
		}

		/// <summary>
		/// Returns the internal array itself, not a copy, so writes through it change this set.
		/// </summary>
		public ulong[] Bits
		{
			get
			{
				return bits;
			}
		}

		public int Length
		{
			get
			{
				return size;
			}
			set
			{
				if ( value != size )
				{
					if ( value < size )
					{
						// Shrinking keeps the first getBitReq(value) words and masks the last one;
						// e.g. size 70 keeps 2 words and only bits 64 to 69 of bits[1].
						size = value;
						ulong[] oldData = bits;
						bits = new ulong[getBitReq ( size )];

						for ( int ii = 0; ii < bits.Length; ++ii )
						{
							bits[ii] = oldData[ii];
						}

						if ( size % 64 != 0 )
						{
							// getBitMask reads the size field, so size must already hold the new
							// value before this line.
							bits[bits.Length - 1] &= getBitMask ( size % 64 );
						}
					}
					else
					{
						// Growing copies every old word into a larger zeroed array. The size
						// becomes value even when the word count does not change.
						size = value;
						ulong[] oldData = bits;
						bits = new ulong[getBitReq ( size )];

						for ( int ii = 0; ii < oldData.Length; ++ii )
						{
							bits[ii] = oldData[ii];
						}
					}
				}
			}
		}

		public void Resize ( int newsize )
		{
			int newLength = getBitReq ( newsize );
			// A null array, as left by the parameterless constructor, counts as zero words.
			int oldLength = bits == null ? 0 : bits.Length;

			// If the word count stays the same, only size changes, and a shrink clears the bits
			// past the new size in the last word.
			if ( newLength == oldLength )
			{
				if ( newsize < size && newsize % 64 > 0 )
				{
					// E.g. shrinking from 100 to 70 keeps 2 words and ANDs the last word with (1
					// << 6) - 1, which clears bits 70 to 127.
					bits[newLength - 1] &= ( 1UL << ( newsize % 64 ) ) - 1;
				}
				size = newsize;
				return;
			}

			ulong[] newbits = new ulong[newLength];

			if ( newLength >= oldLength )
			{
				int ii;
				for ( ii = 0; ii < oldLength; ++ii )
				{
					newbits[ii] = bits[ii];
				}
				for ( ; ii < newLength; ++ii )
				{
					newbits[ii] = 0;
				}
			}
			else
			{
				for ( int ii = 0; ii < newLength; ++ii )
				{
					newbits[ii] = bits[ii];
				}
				// Only a partial last word needs masking; when newsize is a multiple of 64, every
				// kept word lies fully in range.
				int mod = newsize % 64;
				if ( mod != 0 )
				{
					newbits[newLength - 1] &= ( 1UL << mod ) - 1;
				}
			}
			bits = newbits;
			size = newsize;
		}

		/// <summary>
		/// Gets single bit at the given index.
		/// </summary>
		/// <param name="index">Index refering to the single bit.</param>
		/// 
		/// <returns>True if set, false otherwise.</returns>
		public bool Get ( int index )
		{
			// Indexes are checked only against the array bounds, not against size, so an index
			// past size but inside the last word reads without error.
			return (bits[index / 64] & (1UL << (index % 64))) != 0;
		}

		/// <summary>
		/// Sets single bit at the given index.
		/// </summary>
		/// <param name="index">Index refering to the single bit.</param>
		public void Set ( int index )
		{
			bits[index / 64] |= 1UL << (index % 64);
		}

		/// <summary>
		/// Clears single bit at the given index.
		/// </summary>
		/// <param name="index">Index refering to the single bit.</param>
		public void Clear ( int index )
		{
			bits[index / 64] &= ~(1UL << (index % 64));
		}

		/// <summary>
		/// Sets single bit at the given index with the given value.
		/// </summary>
		/// <param name="index">Index refering to the single bit.</param>
		/// <param name="value">True will set the bit, false will clear it.</param>
		public void Set ( int index, bool value )
		{
			if ( value )
			{
				bits[index / 64] |= 1UL << (index % 64);
			}
			else
			{
				bits[index / 64] &= ~(1UL << (index % 64));
			}
		}

		/// <summary>
		/// Sets or clears all bits in the bit set.
		/// </summary>
		/// <param name="value">True to set all bits, false to clear all bits.</param>
		public void SetAll ( bool value )
		{
			if ( value )
			{
				// When size is a multiple of 64 every word is full. Otherwise the last word gets
				// only its low size % 64 bits; e.g. size 70 gives bits[1] = 0x3F.
				if ( size % 64 == 0 )
				{
					for ( int ii = 0; ii < bits.Length; ++ii )
					{
						bits[ii] = UInt64.MaxValue;
					}
				}
				else
				{
					int ii = 0;
					for ( ; ii < bits.Length - 1; ++ii )
					{
						bits[ii] = UInt64.MaxValue;
					}
					bits[ii] = getBitMask ( size % 64 );
				}
			}
			else
			{
				for ( int ii = 0; ii < bits.Length; ++ii )
				{
					bits[ii] = 0;
				}
			}
		}

		/// <summary>
		/// Creates a clone of this BitSet.
		/// </summary>
		/// <returns>Returns a clone of this BitSet.</returns>
		public object Clone ( )
		{
			// Copies through the copy constructor, so the clone owns a separate word array.
			return new BitSet(this);
		}

		/// <summary>
		/// Performs an AND with the supplied BitSet.
		/// </summary>
		/// <param name="other">Another BitSet.</param>
		/// 
		/// <returns>Returns this altered BitSet.</returns>
		public BitSet And ( BitSet other )
		{
			// The comparison is by reference. ANDing a set with itself leaves it unchanged, so
			// that case is skipped.
			if ( this != other )
			{
				int min = XMath.Min ( bits.Length, other.bits.Length );
				int ii = 0;
				for ( ; ii < min; ++ii )
				{
					bits[ii] = bits[ii] & other.bits[ii];
				}
				// Words that this set has but other lacks count as zero in other, so they are
				// cleared; e.g. 3 words AND 1 word clears bits[1] and bits[2].
				for ( ; ii < bits.Length; ++ii )
				{
					bits[ii] = 0;
				}
			}
			return this;
		}

		/// <summary>
		/// Performs an OR with the supplied BitSet.
		/// </summary>
		/// <param name="other">Another BitSet.</param>
		/// 
		/// <returns>Returns this altered BitSet.</returns>
		public BitSet Or ( BitSet other )
		{
			if ( this != other )
			{
				int min = XMath.Min ( bits.Length, other.bits.Length );
				for ( int ii = 0; ii < min; ++ii )
				{
					bits[ii] = ( bits[ii] | other.bits[ii] );
				}
				// Other may be longer and carry bits in this set's last word past size, and the
				// mask clears them. bits[size / 64] is the last word whenever size % 64 is not
				// zero.
				if ( size % 64 != 0 )
				{
					bits[size / 64] &= getBitMask ( size % 64 );
				}
			}
			return this;
		}

		/// <summary>
		/// Performs an XOR with the supplied BitSet.
		/// </summary>
		/// <param name="other">Another BitSet.</param>
		/// 
		/// <returns>Returns this altered BitSet.</returns>
		public BitSet Xor ( BitSet other )
		{
			// When other is this same instance, the method returns without changes.
			if ( this != other )
			{
				int min = XMath.Min ( bits.Length, other.bits.Length );
				int ii = 0;
				for ( ; ii < min; ++ii )
				{
					bits[ii] ^= other.bits[ii];
				}
				// Words past other's length are XORed with zero, so they stay as they are.
				if ( size % 64 != 0 )
				{
					bits[size / 64] &= getBitMask ( size % 64 );
				}
			}
			return this;
		}

		/// <summary>
		/// Performs a NOT.
		/// </summary>
		/// 
		/// <returns>Returns this altered BitSet.</returns>
		public BitSet Not ( )
		{
			// Flipping would also set the spare high bits of a partial last word, so that word is
			// masked after the flip.
			if ( size % 64 == 0 )
			{
				for ( int ii = 0; ii < bits.Length; ++ii )
				{
					bits[ii] = ~bits[ii];
				}
			}
			else
			{
				int ii = 0;
				for ( ; ii < bits.Length - 1; ++ii )
				{
					bits[ii] = ~bits[ii];
				}
				bits[ii] = ( ~bits[ii] ) & getBitMask ( size % 64 );
			}
			return this;
		}

		private ulong getBitMask ( int ii )
		{
			// Yields the low size % 64 bits, taken from the field rather than from the argument;
			// the argument only selects the all-ones result when it equals 64. E.g. size 70 gives
			// 0x3F.
			return ii != 64 ? ( (1UL << ( size % 64 )) - 1 ) : UInt64.MaxValue;
		}

		private int getBitReq ( int count )
		{
			// Ceiling division: counts 1 to 64 give 1 word and 65 gives 2. Zero or negative counts
			// give 0 words.
			return count <= 0 ? 0 : ( ( count + ( 64 - 1 ) ) / 64 );
		}
	}

	/// <summary>
	/// A single 64-bit mask held by value. Copies are independent, so Set or Clear on a copy,
	/// including calls on the readonly Zero and All fields, leaves the source unchanged.
	/// </summary>
	public struct BitSet64 : IEquatable<BitSet64>
	{
		public const int Bits = 64;
		public static readonly BitSet64 Zero = new BitSet64(0);
		public static readonly BitSet64 All = new BitSet64(0xffffffffffffffffL);
		private ulong bits;

		public BitSet64(ulong bits)
		{
			this.bits = bits;
		}

		public bool HasBits
		{
			get { return bits != 0; }
		}

		public void Set(int index)
		{
			// C# uses only the low 6 bits of a ulong shift count, so index 64 acts like 0 and 65
			// acts like 1.
			bits |= (1UL << index);
		}

		public void Clear(int index)
		{
			bits &= ~(1UL << index);
		}

		public void Clear()
		{
			bits = 0;
		}

		public bool IsSet(int index)
		{
			return (bits & (1UL << index)) != 0;
		}

		#region Operators
		public static BitSet64 operator~(BitSet64 a)
		{
			return new BitSet64(~a.bits);
		}

		public static BitSet64 operator|(BitSet64 a, BitSet64 b)
		{
			return new BitSet64(a.bits | b.bits);
		}
		public static BitSet64 operator|(BitSet64 a, ulong b)
		{
			return new BitSet64(a.bits | b);
		}

		public static BitSet64 operator&(BitSet64 a, BitSet64 b)
		{
			return new BitSet64(a.bits & b.bits);
		}
		public static BitSet64 operator&(BitSet64 a, ulong b)
		{
			return new BitSet64(a.bits & b);
		}

		public static BitSet64 operator^(BitSet64 a, BitSet64 b)
		{
			return new BitSet64(a.bits ^ b.bits);
		}
		public static BitSet64 operator^(BitSet64 a, ulong b)
		{
			return new BitSet64(a.bits ^ b);
		}

		public static bool operator==(BitSet64 a, BitSet64 b)
		{
			return a.bits == b.bits;
		}
		public static bool operator!=(BitSet64 a, BitSet64 b)
		{
			return !(a.bits == b.bits);
		}
		#endregion

		#region Provided implementations
		public override bool Equals(object obj)
		{
			return obj is BitSet64 && Equals((BitSet64)obj);
		}
		public bool Equals(BitSet64 other)
		{
			return this.bits == other.bits;
		}

		public override int GetHashCode()
		{
			return bits.GetHashCode();
		}
		public override string ToString()
		{
			// Writes uppercase hex with no prefix and no leading zeros; e.g. bits 0 and 4 give
			// "11". Write adds the 0x prefix, and TryParse accepts both forms.
			return bits.ToString("X");
		}

		public static bool TryParse(string str, out BitSet64 value)
		{
			// Only a lowercase 0x prefix is stripped. HexNumber parsing accepts no prefix, so
			// "0X1F" fails.
			if (str.StartsWith("0x"))
			{
				str = str.Substring("0x".Length);
			}
			// ulong.TryParse sets value.bits to zero on failure, so value is Zero whenever this
			// returns false.
			return ulong.TryParse(str, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value.bits);
		}
		#endregion
	}


	public static class BitSetCustomJsonSerializer
	{
		public static bool Parse<TEnum>(ref BitSet64 bits, Json.ReadContext context)
			where TEnum : struct, IConvertible 
		{
			string quotedString = JsonUtil.GetString(context);
			// A quoted value is tried as a hex mask first, so a name made only of hex digits, such
			// as "Face", is read as a number rather than as an enum name.
			if(quotedString != null)
			{
				//Try to parse using bitmask syntax first
				if(!BitSet64.TryParse(quotedString, out bits))
				{
					//Otherwise try enum names
					BitSet64 parsedBits;
					string error;
					if (TryParse<TEnum>(quotedString, out parsedBits, out error))
					{
						// The failed hex parse has already reset bits to zero, so this OR leaves
						// exactly the parsed names.
						bits = bits | parsedBits;
					}
					else
					{
						// The error is stored on the context and logged, and false is returned.
						context.error = error + " at " + JsonUtil.GetErrorLine(context);
						XDebug.LogWarning(context.error);
						return false;
					}
				}
			}
			else
			{
				// An unquoted token is accepted only as a hex mask; enum names must be quoted.
				string token = JsonUtil.GetToken(context);
				if(!BitSet64.TryParse(token, out bits))
				{
					context.error = string.Format("Invalid {0}: {1} at {2}", typeof(TEnum), token, JsonUtil.GetErrorLine(context));
					XDebug.LogWarning(context.error);
					return false;
				}
			}
			return true;
		}

		public static bool Write<TEnum>(BitSet64 bits, Json.WriteContext context)
		{
			// Both branches quote the value, so Parse reads it back through its quoted-string path
			// either way.
			if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0)
			{
				context.strb.Append('\"');
				FormatString<TEnum>(bits, context.strb);
				context.strb.Append('\"');
			}
			else
			{
				context.strb.Append('\"');
				context.strb.Append("0x");
				context.strb.Append(bits.ToString());
				context.strb.Append('\"');
			}
			return true;
		}

		public static string ToString<TEnum>(BitSet64 bits)
		{
			var strb = new StringBuilder();
			FormatString<TEnum>(bits, strb);
			return strb.ToString();
		}

		private static void FormatString<TEnum>(BitSet64 bits, StringBuilder strb)
		{
			bool first = true;
			// Bit i is named by the enum member whose value is i, and bits with no such member are
			// dropped; with A = 0 and C = 2, bits 0, 2 and 5 format as "A|C".
			for (int i = 0; i < BitSet64.Bits; ++i)
			{
				if (bits.IsSet(i))
				{
					string name = Enum.GetName(typeof(TEnum), i);
					if (!string.IsNullOrEmpty(name))
					{
						// first turns false only after a name is written, so unnamed low bits
						// never produce a leading '|'.
						if (first)
						{
							strb.Append(Enum.GetName(typeof(TEnum), i));
						}
						else
						{
							strb.AppendFormat("|{0}", Enum.GetName(typeof(TEnum), i));
						}
						first = false;
					}
				}
			}
		}

		public static bool TryParse<TEnum>(string str, out BitSet64 set, out string error)
			where TEnum : struct, IConvertible
		{
			set = BitSet64.Zero;
			error = null;
			// Null or empty input succeeds with an empty set.
			if (!string.IsNullOrEmpty(str))
			{
				var names = Enum.GetNames(typeof(TEnum));
				var values = Enum.GetValues(typeof(TEnum));
				var ints = new int[values.Length];
				for (int i = 0; i < values.Length; ++i)
				{
					ints[i] = Convert.ToInt32(values.GetValue(i));
				}
				// Each segment must match a name exactly and case-sensitively, with no trimming,
				// so "A | B" and "A||B" fail on a segment that is not a name.
				var splits = str.Split('|');
				foreach(var split in splits)
				{
					bool found = false;
					for(int i = 0; i < names.Length; ++i)
					{
						if (names[i] == split)
						{
							// The member's integer value picks the bit; e.g. value 3 sets 1UL <<
							// 3. Values of 64 or more wrap because of C# shift-count masking.
							set |= (1UL << ints[i]);
							found = true;
							break;
						}
					}
					if(!found)
					{
						error = string.Format("Unrecognized enum {0} value: {1}", typeof(TEnum), split);
						// On the first unknown segment, set keeps the bits from earlier segments
						// and false is returned.
						return false;
					}
				}
			}
			return true;
		}
	}
}
