#region ReSharper / StyleCop (Do not remove: influences how ReSharper and StyleCop operate on this file)
// ReSharper disable PossibleNullReferenceException
// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Global
#endregion

using System.Text;


namespace BrisaTec.Util
{
	/***************************************************************************************************************
	 **  Thread safe Rng Wrapper.
	 **/

	public class MTRng : IRng
	{
		/// <summary>
		/// Passes straight to Rng.GetClockSeed, so both classes take their clock seeds the same
		/// way.
		/// </summary>
		public static uint GetClockSeed()
		{
			return Rng.GetClockSeed();
		}

		/// <summary>
		/// The wrapped generator doubles as the lock object: every generating member locks on it,
		/// so two threads never both advance the same seed or share its scratch buffer at once.
		/// </summary>
		private Rng rng;

		/// <summary>
		/// Rng turns a seed of 0 into 1, so this instance starts from a seed of 1.
		/// </summary>
		private MTRng()
		{
			rng = new Rng(0);
		}

		public MTRng(uint seed)
		{
			rng = new Rng(seed);
		}

		/// <summary>
		/// The new Rng copies the other's current seed, so both wrappers go on to produce the same
		/// sequence.
		/// </summary>
		public MTRng(MTRng other)
		{
			rng = new Rng(other.rng);
		}

		public int GenerateInt()
		{
			lock (rng)
			{
				return rng.GenerateInt();
			}
		}

		public int GenerateInt(int max)
		{
			lock (rng)
			{
				return rng.GenerateInt(max);
			}
		}

		public int GenerateInt(int min, int max)
		{
			lock (rng)
			{
				return rng.GenerateInt(min, max);
			}
		}

		public uint GenerateUint()
		{
			lock (rng)
			{
				return rng.GenerateUint();
			}
		}

		public uint GenerateUint(uint max)
		{
			lock (rng)
			{
				return rng.GenerateUint(max);
			}
		}

		public uint GenerateUint(uint min, uint max)
		{
			lock (rng)
			{
				return rng.GenerateUint(min, max);
			}
		}

		public long GenerateLong()
		{
			lock (rng)
			{
				return rng.GenerateLong();
			}
		}

		public ulong GenerateUlong()
		{
			lock (rng)
			{
				return rng.GenerateUlong();
			}
		}

		public float GenerateSingle()
		{
			lock (rng)
			{
				return rng.GenerateSingle();
			}
		}

		public float GenerateSingle(float range)
		{
			lock (rng)
			{
				return rng.GenerateSingle(range);
			}
		}

		public double GenerateDouble()
		{
			lock (rng)
			{
				return rng.GenerateDouble();
			}
		}

		public double GenerateDouble(double range)
		{
			lock (rng)
			{
				return rng.GenerateDouble(range);
			}
		}

		/// <summary>
		/// Returns the low 32 bits of the current state, so the hash changes after every draw.
		/// </summary>
		public override int GetHashCode()
		{
			lock (rng)
			{
				return rng.GetHashCode();
			}
		}

		public void SetSeed(ulong _seed)
		{
			lock (rng)
			{
				rng.SetSeed(_seed);
			}
		}

		/// <summary>
		/// Rng implements these overloads as public methods, so the cast to IRng reaches those same
		/// implementations.
		/// </summary>
		public long GenerateLong(long max)
		{
			lock (rng)
			{
				return ((IRng)rng).GenerateLong(max);
			}
		}

		public long GenerateLong(long min, long max)
		{
			lock (rng)
			{
				return ((IRng) rng).GenerateLong(min, max);
			}
		}

		public float GenerateSingle(float min, float max)
		{
			lock (rng)
			{
				return ((IRng) rng).GenerateSingle(min, max);
			}
		}

		/// <summary>
		/// The lock is held for the whole loop, so the characters come from consecutive draws with
		/// no other caller's draws in between. An index of GenerateInt(chars.Length) always falls
		/// in [0, chars.Length).
		/// </summary>
		public string GenerateString(string chars, int length)
		{
			var output = new StringBuilder();
			lock (rng)
			{
				for (int i = 0; i < length; i++)
				{
					output.Append(chars[rng.GenerateInt(chars.Length)]);
				}
			}

			return output.ToString();
		}
	}
}
