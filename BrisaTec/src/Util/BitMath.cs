using System;

namespace BrisaTec.Util
{
	public static class BitMath
	{
		public static uint GetLowDword(ulong qword)
		{
			return (uint)(qword & 0xFFFFFFFF);
		}

		public static uint GetHighDword(ulong qword)
		{
			return (uint)(qword >> 32);
		}

		public static ulong MakeQword(uint lowDword, uint highDword)
		{
			// lowDword fills bits 0..31. This is the inverse of GetLowDword and GetHighDword.
			return ((ulong)highDword << 32) | lowDword;
		}

		#region rotate bits

		/// <summary>
		/// Rotates the bits of a double-word to the left (upper bits wrap).
		/// </summary>
		public static UInt32 RotateLeft(UInt32 value, int count)
		{
			// C# masks shift counts to five bits, so count 0 returns value and any count rotates
			// by count mod 32. The 64-bit versions mask to six bits.
			return (value << count) | (value >> (32 - count));
		}

		/// <summary>
		/// Rotates the bits of a double-word to the right (lower bits wrap).
		/// </summary>
		public static UInt32 RotateRight(UInt32 value, int count)
		{
			return (value >> count) | (value << (32 - count));
		}

		/// <summary>
		/// Rotates the bits of a quad-word to the left (upper bits wrap).
		/// </summary>
		public static UInt64 RotateLeft(UInt64 value, int count)
		{
			return (value << count) | (value >> (64 - count));
		}

		/// <summary>
		/// Rotates the bits of a quad-word to the right (lower bits wrap).
		/// </summary>
		public static UInt64 RotateRight(UInt64 value, int count)
		{
			return (value >> count) | (value << (64 - count));
		}

		#endregion rotate bits

		#region set bits

		/// <summary>
		/// Counts the bits set in a double word using a parallel bit count.
		/// </summary>
		/// <param name="value">The double-word to count bits in.</param>
		/// <returns>The number of bits set in the parameter value.</returns>
		public static Int32 CountSetBits(UInt32 value)
		{
			// Each 2-bit field first gets the count of its own bits, then each 4-bit field, then
			// each byte. Multiplying by 0x1010101 sums the bytes into the top byte. For example,
			// 0xFF gives 8.
			value = value - ((value >> 1) & 0x55555555U);
			value = (value & 0x33333333U) + ((value >> 2) & 0x33333333U);
			// + binds tighter than &, so the sum is masked after the add.
			return unchecked((int)(((value + (value >> 4) & 0xF0F0F0FU) * 0x1010101U) >> 24));
		}

		/// <summary>
		/// Counts the bits set in a quad word using a parallel bit count.
		/// </summary>
		/// <param name="value">The quad-word to count bits in.</param>
		/// <returns>The number of bits set in the parameter value.</returns>
		public static Int32 CountSetBits(UInt64 value)
		{
			value = value - ((value >> 1) & 0x5555555555555555UL);
			value = (value & 0x3333333333333333UL) + ((value >> 2) & 0x3333333333333333UL);
			value = (value + (value >> 4)) & 0x0f0f0f0f0f0f0f0f;
			return unchecked((int)((value * 0x0101010101010101) >> 56));
		}

		#endregion set bits

		#region endian conversion

		/// <summary>
		/// Swaps the bytes of a quad-word.
		/// </summary>
		public static UInt64 SwapBytes(UInt64 value)
		{
			// Reverses the byte order: 0x0102030405060708 becomes 0x0807060504030201.
			return ((value >> 56) & 0x00000000000000FF)
				| ((value >> 40) & 0x000000000000FF00)
				| ((value >> 24) & 0x0000000000FF0000)
				| ((value >> 08) & 0x00000000FF000000)
				| ((value << 08) & 0x000000FF00000000)
				| ((value << 24) & 0x0000FF0000000000)
				| ((value << 40) & 0x00FF000000000000)
				| ((value << 56) & 0xFF00000000000000);
		}

		#endregion endian conversion
	}

	
}
