/*
 * Generic helpers over System.Enum for matching names, listing defined values, counting set bits
 * and building value-to-name maps. TryParse reuses GetValues, so both see the same defined values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
	public static class EnumUtil
	{
		public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct, IConvertible
		{
			result = default(TEnum);
			if (value != null)
			{
				foreach (var definedValue in GetValues<TEnum>())
				{
					// Exact, case-sensitive name comparison, so numeric strings such as "1" never
					// match, and on failure result stays default.
					if (value == definedValue.ToString())
					{
						result = definedValue;
						return true;
					}
				}
			}
			return false;
		}

		public static string GetName<TEnum>(this TEnum value) where TEnum : struct, IConvertible
		{
			return Enum.GetName(typeof(TEnum), value);
		}

		public static IEnumerable<TEnum> GetValues<TEnum>() where TEnum : struct, IConvertible
		{
			// Convenience alias to get the System.Enum rather then having to add in an using statement everywhere.
			foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
			{
				yield return value;
			}
		}

		public static int GetNumberOfBitsSet<TEnum>(this TEnum value) where TEnum : struct, IConvertible
		{
			int i = Convert.ToInt32(value);
			// Parallel bit count that sums pairs, then nibbles, then bytes, which the multiply
			// gathers into the top byte; for 0b1011, the pair step gives 0b0110, the nibble step
			// gives 3, and the result is 3.
			i = i - ((i >> 1) & 0x55555555);
			i = (i & 0x33333333) + ((i >> 2) & 0x33333333);

			return (((i + (i >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
		}

		public static Dictionary<int, string> ToDictionary<T>()
		{
			Type enumType = typeof(T);
			if (!enumType.IsEnum) throw new ArgumentException("T must be an enumerated type");

			// Keys are the numeric values, and Cast<int> unboxes each one, which requires an
			// int-backed enum.
			return Enum.GetValues(enumType).Cast<int>().ToDictionary(e => e, e => Enum.GetName(enumType, e));
		}
	}
}
