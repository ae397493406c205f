/*
 * Supplies the site addresses. A stand-alone client gets a fresh instance with the default field
 * values on every access, and any other process gets the shared ServerInstance, which is null
 * until something assigns it.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SiteConfig
	{
		public string FrontendServerAddress = "frontend.cardgame.example";
		public string WebsiteBase = "https://www.cardgame.example";

		private static SiteConfig serverInstance;

		public string GetWebsiteUrl(string path)
		{
			// The base is given an http or https prefix if it lacks one, and then the path is
			// joined onto it.
			var webAddr = HttpUtil.PrefixWithHttpOrHttpsIfMissing(this.WebsiteBase);
			return HttpUtil.JoinPath(webAddr, path);
		}

		public static SiteConfig ServerInstance
		{
			get { return serverInstance; }
			set { serverInstance = value; }
		}

		public static SiteConfig Instance
		{
			get
			{
				if (ClientController.Instance.IsStandAlone)
				{
					return new SiteConfig();
				}
				else
				{
					return SiteConfig.ServerInstance;
				}
			}
		}
    }
}
