/*
 * Wraps float < and > as methods that can be passed as delegates.
 */
namespace BrisaTec.Util
{
	public static class XFunc
	{
		public static bool LessThan(float x, float y)
		{
			return x < y;
		}

		public static bool GreaterThan(float x, float y)
		{
			return x > y;
		}
	}
}
