#region ReSharper / StyleCop (Do not remove: influences how ReSharper and StyleCop operate on this file)
// ReSharper disable PossibleNullReferenceException
// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Global
// ReSharper disable PossibleNullReferenceException
#endregion

using System;
using System.Text;


namespace BrisaTec.Util
{
	[Serializable]
	public class Rng : IRng
	{
		/// <summary>
		/// Holds the whole 64-bit state: the low dword is the last output and the high dword is the
		/// carry for the next step. The field is public and the class is [Serializable], so a
		/// serialized copy carries on the same sequence.
		/// </summary>
		public ulong seed;

		/// <summary>
		/// Keeps only the low 32 bits of the tick count and retries while they are zero, so the
		/// seed is never 0.
		/// </summary>
		public static uint GetClockSeed()
		{
			uint seed;

			do
			{
				seed = (uint) DateTime.UtcNow.Ticks;
			} while (seed == 0);

			return seed;
		}

		public override int GetHashCode()
		{
			return (int) (seed & 0xFFFFFFFF);
		}

		/// <summary>
		/// Scratch buffer used by GenerateSingle and GenerateDouble, so concurrent calls on one
		/// instance would overwrite each other's bytes; MTRng serializes them.
		/// </summary>
		private byte[] bytesBuffer = new byte[8];

		/// <summary>
		/// Leaves seed at 0; GenerateUint replaces that with all ones on its first call.
		/// </summary>
		private Rng()
		{
			seed = 0;
		}

		public Rng(uint _seed)
		{
			seed = (0 == _seed) ? 1 : _seed; // We cannot use an initial seed of 0
		}

		public void SetSeed(ulong _seed)
		{
			seed = (0 == _seed) ? 1 : _seed; // We cannot use an initial seed of 0
		}

		public Rng(Rng other)
		{
			seed = other.seed;
		}

		public int GenerateInt()
		{
			return (int) GenerateUint();
		}

		public int GenerateInt(int max)
		{
			// Gives [0, max) for a positive max, e.g. a draw of 1234567 with max 10 yields 7; a
			// max of 0 skips the modulo and returns the full draw cast to int.
			return (int) GenerateUintForRange((uint) max);
		}

		public int GenerateInt(int min, int max)
		{
			// Unlike the one-argument overload, max is inclusive: min 3, max 5 gives rangeSize 3,
			// remainder 0..2, result 3..5.
			int rangeSize = max - min + 1;

			return (int) GenerateUintForRange((uint) rangeSize) + min;
		}

		public uint GenerateUint()
		{
			if (0 == seed)
			{
				// seed ^ seed is 0, so this sets every bit of the state.
				seed = ~(seed ^ seed);
			}

			// Multiply-with-carry step: the multiplier is below 2^30 and the low dword below 2^32,
			// so the product plus a 32-bit carry stays below 2^63 and never overflows.
			seed = 698769069ul * BitMath.GetLowDword(seed) + BitMath.GetHighDword(seed);

			return BitMath.GetLowDword(seed);
		}

		public uint GenerateUint(uint max)
		{
			return GenerateUintForRange(max);
		}

		public uint GenerateUint(uint min, uint max)
		{
			uint rangeSize = max - min + 1;

			return GenerateUintForRange(rangeSize) + min;
		}

		public long GenerateLong()
		{
			return (long) GenerateUlong();
		}

		public long GenerateLong(long max)
		{
			// For a positive max the result falls in [0, max).
			return XMath.Abs(GenerateLong()) % max;
		}

		public long GenerateLong(long min, long max)
		{
			// Inclusive range: min 1, max 6 passes 6, giving 0..5 plus 1.
			return min + GenerateLong(max - min + 1);
		}

		public ulong GenerateUlong()
		{
			return BitMath.MakeQword(GenerateUint(), GenerateUint());
		}

		private uint GenerateUintForRange(uint rangeSize)
		{
			uint value = GenerateUint();

			// A rangeSize of 0 means the whole uint range, e.g. GenerateUint(0, uint.MaxValue)
			// wraps max - min + 1 to 0 and returns the raw draw.
			if (0 != rangeSize)
				value %= rangeSize;

			return value;
		}

		public float GenerateSingle()
		{
			uint value = GenerateUint();

			// Keeps 23 mantissa bits and sets the exponent of 1.0, giving a float in [1, 2);
			// subtracting 1 maps it to [0, 1), e.g. mantissa 0x400000 gives 1.5, then 0.5.
			value &= 0x007fffff;
			value |= 0x3f800000;

			// Bytes go in the platform's order so that BitConverter reads back exactly this bit
			// pattern.
			if (BitConverter.IsLittleEndian)
			{
				bytesBuffer[0] = (byte) (value);
				bytesBuffer[1] = (byte) (value >> 8);
				bytesBuffer[2] = (byte) (value >> 16);
				bytesBuffer[3] = (byte) (value >> 24);
			}
			else
			{
				bytesBuffer[3] = (byte) (value);
				bytesBuffer[2] = (byte) (value >> 8);
				bytesBuffer[1] = (byte) (value >> 16);
				bytesBuffer[0] = (byte) (value >> 24);
			}

			return BitConverter.ToSingle(bytesBuffer, 0) - 1.0f;
		}

		public float GenerateSingle(float range)
		{
			return (float) (GenerateDouble() * range);
		}

		public float GenerateSingle(float min, float max)
		{
			return (float) (GenerateDouble() * (max - min)) + min;
		}

		public double GenerateDouble()
		{
			uint high = GenerateUint();
			uint low = GenerateUint();

			// The second draw becomes the upper word: 20 mantissa bits plus the exponent of 1.0.
			// The first draw fills the lower 32 mantissa bits, and subtracting 1.0 at the end
			// gives [0, 1).
			low &= 0x000FFFFF;
			low |= 0x3FF00000;

			if (BitConverter.IsLittleEndian)
			{
				bytesBuffer[0] = (byte) (high);
				bytesBuffer[1] = (byte) (high >> 8);
				bytesBuffer[2] = (byte) (high >> 16);
				bytesBuffer[3] = (byte) (high >> 24);

				bytesBuffer[4] = (byte) (low);
				bytesBuffer[5] = (byte) (low >> 8);
				bytesBuffer[6] = (byte) (low >> 16);
				bytesBuffer[7] = (byte) (low >> 24);
			}
			else
			{
				bytesBuffer[7] = (byte) (high);
				bytesBuffer[6] = (byte) (high >> 8);
				bytesBuffer[5] = (byte) (high >> 16);
				bytesBuffer[4] = (byte) (high >> 24);

				bytesBuffer[3] = (byte) (low);
				bytesBuffer[2] = (byte) (low >> 8);
				bytesBuffer[1] = (byte) (low >> 16);
				bytesBuffer[0] = (byte) (low >> 24);
			}

			return BitConverter.ToDouble(bytesBuffer, 0) - 1.0;
		}

		public double GenerateDouble(double range)
		{
			return GenerateDouble() * range;
		}

		public string GenerateString(string chars, int length)
		{
			var output = new StringBuilder();
			for (int i = 0; i < length; i++)
			{
				output.Append(chars[GenerateInt(chars.Length)]);
			}
			return output.ToString();
		}
	}
}
