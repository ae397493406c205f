/*
 * Holds an HttpWebResponse together with a typed body value and a body string, all set by the
 * constructor.
 */
using System.Net;
using BrisaTec.Util;

namespace BrisaTec.Util
{
	public class HttpReadBodyAsObjectResult<T>
	{
		public HttpWebResponse Response;
		public T Body;
		public string BodyText;
		
		public HttpReadBodyAsObjectResult(HttpWebResponse response, T body, string bodyText)
		{
			this.Response = response;
			this.Body = body;
			this.BodyText = bodyText;
		}
	}
}
