/*
 * Get builds one shared IHttpAccess on its first call and returns that instance afterwards;
 * Shutdown disposes it through SafeDispose.
 */
using BrisaTec.Util;

namespace BrisaTec.Util
{
	public static class HttpAccessFactory
	{
		static private IHttpAccess Instance;

		static public IHttpAccess Get()
		{
			if (null == Instance)
			{
				Instance = HttpAccessUnity.CreateInstance();
			}
			return Instance;
		}

		public static void Shutdown()
		{
			SafeDispose.Dispose(ref Instance);
		}
	}
}
