using System;
using System.Linq;
using System.Text;
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Util
{
	public static class XMath
	{
		private const Single epsilonF = 1.40129846E-45f; //represents smallest positive single
		private const Double epsilonD = 4.9406564584124654E-324; //represents smallest positive double
		private const UInt32 SignBitMaskF = 0x80000000; //used to mask off the sign bit of a Single
		private const UInt64 SignBitMaskD = 0x8000000000000000; //used to mask off the sign bit of a Double
		private const UInt32 MaxUlpsF = 4; //max units of last place allowed for single comparison
		private const UInt32 MaxUlpsD = 6; //max units of last place allowed for double comparison

		public const Double PI = 3.14159265358979323846;
		public const Single PIf = 3.14159265358979323846f;

		#region MinMax
		/// <summary>
		/// Assumes min &lt;= max. The lower bound is checked first, so if min &gt; max, values
		/// below min come back as min.
		/// </summary>
		public static T Clamp<T>(this T value, T min, T max) where T : struct, IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				return min;
			if (value.CompareTo(max) > 0)
				return max;
			return value;
		}

		public static T Max<T>(this T a, T b) where T : struct, IComparable<T>
		{
			// On a tie the first argument is returned.
			if (a.CompareTo(b) < 0)
				return b;
			else
				return a;
		}

		public static T Max<T>(T a, T b, T c) where T : struct, IComparable<T>
		{
			if (a.CompareTo(b) < 0)
			{
				if (b.CompareTo(c) < 0)
					return c;
				else
					return b;
			}
			else
			{
				if (a.CompareTo(c) < 0)
					return c;
				else
					return a;
			}
		}

		public static T Min<T>(this T a, T b) where T : struct, IComparable<T>
		{
			if (a.CompareTo(b) > 0)
				return b;
			else
				return a;
		}

		public static T Min<T>(T a, T b, T c) where T : struct, IComparable<T>
		{
			if (a.CompareTo(b) > 0)
			{
				if (b.CompareTo(c) > 0)
					return c;
				else
					return b;
			}
			else
			{
				if (a.CompareTo(c) > 0)
					return c;
				else
					return a;
			}
		}

		/// <summary>
		/// Rounds a value to the nearest increment of radix away from zero, with midpoints away from zero
		/// </summary>
		public static Single Round(Single value, Single radix = 1.0f)
		{
			// Truncating after shifting by half a radix rounds midpoints away from zero. For
			// example, with radix 1, 2.5 gives 3 and -2.5 gives -3. With radix 0.25, 1.1 gives
			// trunc(1.225 / 0.25) = 4, times 0.25 = 1.0.
			if (value >= 0.0f)
				return (Single)Math.Truncate((value + (radix / 2)) / radix) * radix;
			return (Single)Math.Truncate((value - (radix / 2)) / radix) * radix;
		}

		/// <summary>
		/// Rounds a value to the nearest increment of radix toward zero, with midpoints away from zero
		/// </summary>
		public static Single RoundDown(Single value, Single radix = 1.0f)
		{
			// Truncation drops toward zero: 1.9 gives 1 and -1.9 gives -1.
			return (Single)Math.Truncate(value / radix) * radix;
		}

		/// <summary>
		/// Rounds a value to the nearest increment of radix away from zero, with midpoints toward zero
		/// </summary>
		public static Single RoundUp(Single value, Single radix = 1.0f)
		{
			// Ceiling moves toward positive infinity, so -1.5 with radix 1 gives -1.
			return (Single)Math.Ceiling(value / radix) * radix;
		}

		/// <summary>
		/// Rounds an integer value to the nearest increment of radix away from zero, with midpoints toward zero
		/// </summary>
		public static Int32 RoundUp(Int32 value, Int32 radix)
		{
			// Integer division truncates. With radix 4, 5 gives (8 / 4) * 4 = 8 and 8 stays 8, but
			// -5 gives (-2 / 4) * 4 = 0.
			return ((value + radix - 1) / radix) * radix;
		}
		#endregion

		#region LerpRef

		public static Single Lerp(Single a, Single b, Single t)
		{
			// t is clamped to [0, 1], so the result never leaves the segment from a to b.
			return a + (b - a) * Clamp(t, 0f, 1f);
		}

		public static Single LerpUnclamped(Single a, Single b, Single t)
		{
			return a + (b - a) * t;
		}

		public static Single LerpRef ( Single valueA, Single valueB, Single refValue, Single refMin, Single refMax )
		{
			// A reversed reference range fails verification and yields valueA.
			if (!XDebug.Verify ( refMax >= refMin ))
				return valueA;
			refValue = Clamp ( refValue, refMin, refMax );
			Single diff = refMax - refMin;
			// A zero-width reference range would divide by zero, so it maps to valueA instead.
			Single lerp = Approximately ( diff, 0 ) ? 0 : (refValue - refMin) / diff;
			return valueA + ( (valueB - valueA) * lerp );
		}
		#endregion
		#region Scale

		public static Single Scale(Single valueMin, Single valueMax, Single refValue, Single refMin, Single refMax)
		{
			// Both ranges must be strictly increasing; otherwise this returns valueMin.
			if (!XDebug.Verify(refMax > refMin && valueMax > valueMin))
				return valueMin;
			refValue = Clamp(refValue, refMin, refMax);
			Single lerp = (refValue - refMin) / (refMax - refMin);
			return valueMin + (lerp * (valueMax - valueMin));
		}

		#endregion

		#region General Match

		#region Absolute Value
		public static Single Abs ( this Single v )
		{
			return v < 0 ? -v : v;
		}
		public static Double Abs ( this Double v )
		{
			return v < 0 ? -v : v;
		}
		public static Int16 Abs ( this Int16 v )
		{
			return (Int16)(v < 0 ? -v : v);
		}
		public static Int32 Abs ( this Int32 v )
		{
			return v < 0 ? -v : v;
		}
		public static Int64 Abs ( this Int64 v )
		{
			return v < 0 ? -v : v;
		}
		#endregion

		#region Sign
		public static Single Sign ( Single v )
		{
			return v < 0 ? -1 : 1;
		}
		public static Double Sign ( Double v )
		{
			return v < 0 ? -1 : 1;
		}
		public static Int16 Sign ( Int16 v )
		{
			return (Int16)(v < 0 ? -1 : 1);
		}
		public static Int32 Sign ( Int32 v )
		{
			return v < 0 ? -1 : 1;
		}
		public static Int64 Sign ( Int64 v )
		{
			return v < 0 ? -1 : 1;
		}
		#endregion

		#region Square
		public static Single Square ( this Single v )
		{
			return v * v;
		}
		public static Double Square ( this Double v )
		{
			return v * v;
		}
		public static Int32 Square ( this Int32 v )
		{
			return v * v;
		}
		public static Int64 Square ( this Int64 v )
		{
			return v * v;
		}
		#endregion

		#region Trig

		public static Single Cos ( float a )
		{
			return Mathf.Cos ( a );
		}

		public static Double Cos ( Double a )
		{
			return Math.Cos ( a );
		}

		public static Single Sin ( float a )
		{
			return Mathf.Sin ( a );
		}

		public static Double Sin ( Double a )
		{
			return Math.Sin ( a );
		}

		#endregion 

		#endregion

		#region Approximate Equality

		/// <summary>
		/// epsilonF is the smallest positive single, so the epsilon check passes only for
		/// near-identical values. The ULP check does the real work.
		/// </summary>
		public static Boolean Approximately ( this Single a, Single b )
		{
			return Approximately ( a, b, epsilonF );
		}

		public static Boolean Approximately(this Single a, Single b, Single epsilon)
		{
			if (Single.IsNaN(a) || Single.IsNaN(b))
				return false;

			//First Check: Use Epsilon to compare near zero
			Single floatDiff = a - b;
			// This absolute check lets a caller-supplied epsilon accept values near zero, where
			// ULP distances across the sign boundary are huge.
			if (floatDiff >= -epsilon && floatDiff <= epsilon)
				return true;

			//Second Check: Use Signed Int Difference to compare larger numbers
			UInt32 aInt = BitConverter.ToUInt32(BitConverter.GetBytes(a), 0);
			UInt32 bInt = BitConverter.ToUInt32(BitConverter.GetBytes(b), 0);

			//The bits represent the value in SignAndMagnitude order. Convert to simple comparison value
			aInt = SignAndMagnitudeToBiased(aInt);
			bInt = SignAndMagnitudeToBiased(bInt);

			//Subtract the unsigned values to find unsigned integer difference
			UInt32 ulp = (aInt >= bInt) ? (aInt - bInt) : (bInt - aInt);

			// True when at most 4 representable singles lie between a and b.
			return ulp <= MaxUlpsF;
		}

		public static Boolean Approximately(this Double a, Double b)
		{
			return Approximately(a, b, epsilonD);
		}

		public static Boolean Approximately(this Double a, Double b, Double epsilon)
		{
			if (Double.IsNaN(a) || Double.IsNaN(b))
				return false;

			//First Check: Use Epsilon to compare near zero
			Double doubleDiff = a - b;
			if (doubleDiff <= epsilon && doubleDiff >= -epsilon)
				return true;

			//Second Check: Use Signed Int Difference to compare larger numbers
			UInt64 aInt = BitConverter.ToUInt64(BitConverter.GetBytes(a), 0);
			UInt64 bInt = BitConverter.ToUInt64(BitConverter.GetBytes(b), 0);

			//The bits represent the value in SignAndMagnitude order. Convert to simple comparison value
			aInt = SignAndMagnitudeToBiased(aInt);
			bInt = SignAndMagnitudeToBiased(bInt);

			//Subtract the unsigned values to find unsigned integer difference
			UInt64 ulp = (aInt >= bInt) ? (aInt - bInt) : (bInt - aInt);

			// Doubles allow up to 6 representable steps apart.
			return ulp <= MaxUlpsD;
		}

		/// <summary>
		/// Checks if two floats are of the same sign
		/// </summary>
		/// <remarks>
		/// Ignores the case where at least one argument is zero
		/// </remarks>
		public static Boolean IsSameSign(Single a, Single b)
		{
			// Zero, including -0.0, counts as non-negative here.
			return ((a >= 0) == (b >= 0));
		}


		/// <summary>
		/// Checks if two doubles are of the same sign
		/// </summary>
		/// <remarks>
		/// Ignores the case where at least one argument is zero
		/// </remarks>
		public static Boolean IsSameSign(Double a, Double b)
		{
			return ((a >= 0) == (b >= 0));
		}

		private static UInt32 SignAndMagnitudeToBiased(UInt32 sam)
		{ //Take a unsigned int representing an IEEE floating point number in Sign and Magnitude order (Most Significant bit is the Sign) and return an integer in order
			// Maps the bits so unsigned integer order matches float order. Negatives land below
			// 0x80000000 in reverse magnitude, positives above it. For example, 1.0f (0x3F800000)
			// becomes 0xBF800000.
			if ((SignBitMaskF & sam) != 0) //Sign bit is set
				return ~sam + 1; //Modular two's complement of - v is the two's complement of v.
			else //Sign bit is not set
				return SignBitMaskF | sam; //Add half of int range if it is positive
		}

		private static UInt64 SignAndMagnitudeToBiased(UInt64 sam)
		{ //Take a unsigned int representing an IEEE floating point number in Sign and Magnitude order (Most Significant bit is the Sign) and return an integer in order
			if ((SignBitMaskD & sam) != 0) //Sign bit is set
				return ~sam + 1; //Modular two's complement of - v is the two's complement of v.
			else //Sign bit is not set
				return SignBitMaskD | sam; //Add half of int range if it is positive
		}
		#endregion

		#region More Mathf

		/**
		 * returns f^p
		 */
		public static Single Pow(Single f, Single p)
		{
			return Mathf.Pow (f, p);
		}

		/**
		 * given operand 3 this method will return 4.
		 * given operand 2 this method will return 2.
		 */
		public static Single GetPowerOfTwoCeiling(Single operand)
		{
			// For operand 3, log2 is about 1.585, the ceiling is 2, and the result is 4. Exact
			// powers of two map to themselves.
			return Mathf.Pow (2.0f, Mathf.Ceil (Mathf.Log (operand, 2.0f)));
		}
		#endregion

		#region More Vector2 / Vector3

		public static Vector3 RandomUnitVectorWithinSolidAngleOfZAxis(Single theta)
		{
			// Picking z uniformly in [cos theta, 1] gives points spread uniformly over the
			// spherical cap. theta is in degrees.
			Single z = UnityEngine.Random.Range(Mathf.Cos(theta * Mathf.Deg2Rad), 1.0f);
			Single phi = UnityEngine.Random.Range(0.0f, 2.0f * PIf);
			Single q = Mathf.Sqrt(1.0f - z * z);
			return new Vector3 (q * Mathf.Cos(phi), q * Mathf.Sin(phi), z);
		}

		public static Vector3 RandomVectorWithinSolidAngle(Vector3 relativeTo, Single theta)
		{
			Vector3 vector = RandomUnitVectorWithinSolidAngleOfZAxis(theta);
			Single magnitude = relativeTo.magnitude;
			// The cap is rotated from +Z onto relativeTo's direction and scaled back to its
			// length.
			return Quaternion.FromToRotation(Vector3.forward, relativeTo / magnitude) * vector * magnitude;
		}

		public static Boolean LineIntersection(Vector2 start1, Vector2 end1, Vector2 start2, Vector2 end2, ref Vector2 intersection)
		{
			Vector2 rectMin1, rectMax1, rectMin2, rectMax2;

			if (start1.x <= end1.x) { rectMin1.x = start1.x; rectMax1.x = end1.x; }
			else { rectMin1.x = end1.x; rectMax1.x = start1.x; }
			if (start1.y <= end1.y) { rectMin1.y = start1.y; rectMax1.y = end1.y; }
			else { rectMin1.y = end1.y; rectMax1.y = start1.y;}

			if (start2.x <= end2.x) { rectMin2.x = start2.x; rectMax2.x = end2.x; }
			else { rectMin2.x = end2.x; rectMax2.x = start2.x; }
			if (start2.y <= end2.y) { rectMin2.y = start2.y; rectMax2.y = end2.y; }
			else { rectMin2.y = end2.y; rectMax2.y = start2.y;}

			// A quick bounding-box reject before the exact test.
			if (rectMin1.x > rectMax2.x || rectMax1.x < rectMin2.x || rectMin1.y > rectMax2.y || rectMax1.y < rectMin2.y)
				return false;
			
			Vector2 delta1 = end1 - start1;
			Vector2 delta2 = start2 - end2;
			Vector2 t = start1 - start2;

			float numerator1 = -delta2.x * t.y + delta2.y * t.x;
			// A zero denominator means the segments are parallel or collinear, and that case
			// always returns false.
			Single denominator = delta1.y * delta2.x - delta1.x * delta2.y;
			Single numerator2 = delta1.x * t.y - delta1.y * t.x;

			// numerator1/denominator and numerator2/denominator are the hit parameters along each segment and
			// must both lie in [0, 1]. The sign branches test this without dividing.
			if (denominator > 0)
			{
				if ((numerator1 < 0) || (numerator1 > denominator) || (numerator2 < 0) || (numerator2 > denominator))
					return false;
			}
			else if (denominator < 0)
			{
				if ((numerator1 > 0) || (numerator1 < denominator) || (numerator2 > 0) || (numerator2 < denominator))
					return false;
			}
			else
				return false;

			Vector2 intVec = new Vector2(numerator1 * delta1.x, numerator1 * delta1.y);
			// The intersection is start1 + (numerator1 / denominator) * delta1.
			intersection = start1 + intVec / denominator;

			return true;
		}

		/**
		 * clamps each component of the vector such that each component lies between min and max
		 * inclusively.
		 * min is the minimum value the component is allowed to assume
		 * max is the maximum value the component is allowed to assume
		 */
		public static Vector2 ClampComponents(Vector2 vec, Single minValue, Single maxValue)
		{
			return new Vector2(Mathf.Clamp(vec.x, minValue, maxValue), Mathf.Clamp(vec.y, minValue, maxValue));
		}

		#endregion

		/// <summary>
		/// Returns true while cur is still moving. cur snaps to dest within 0.001, and velocity is
		/// zeroed when it points away from dest.
		/// </summary>
		private static Boolean moveTowards(ref Single cur, Single dest, ref Single velocity)
		{
			Single diff = dest - cur;
			if (Abs(diff) < 0.001f)
			{
				cur = dest;
				return false;
			}

			Single delta = velocity * Time.deltaTime;
			if (delta > 0f)
			{
				if (diff > 0f)
				{
					cur += delta;
					if (cur > dest) cur = dest;
					return true;
				}
			}
			else if (delta < 0f)
			{
				if (diff < 0f)
				{
					cur += delta;
					if (cur < dest) cur = dest;
					return true;
				}
			}
			velocity = 0f;
			return false;
		}

		public static Boolean MoveTowards(ref Vector2 pos, Vector2 dest, ref Vector2 velocity)
		{
			// Both axes are evaluated before combining, so the OR cannot skip the Y update.
			Boolean setX = moveTowards(ref pos.x, dest.x, ref velocity.x);
			Boolean setY = moveTowards(ref pos.y, dest.y, ref velocity.y);
			return setX || setY;
		}
	}
}
