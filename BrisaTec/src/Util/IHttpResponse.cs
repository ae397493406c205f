/*
 * HTTP response as status code, headers mapping each name to several values, and raw byte content.
 */
using System.Collections.Generic;
using System.Net;

namespace BrisaTec.Util {
	public interface IHttpResponse {
		HttpStatusCode StatusCode { get; }
		Dictionary<string, IEnumerable<string>> Headers { get; }
		byte[] Content { get; }
	}
}
