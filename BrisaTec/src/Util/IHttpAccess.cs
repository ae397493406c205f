/*
 * HTTP request contract with caller-supplied method, URL, headers and body, delivering an XResult
 * through a callback; implementations are disposable.
 */
using System.Collections.Generic;
using System.IO;

namespace BrisaTec.Util {
public interface IHttpAccess : System.IDisposable {
	void Request(string method, string url, Dictionary<string, IEnumerable<string>> headers, Stream body, System.Action<XResult<IHttpResponse>> callback);
}
}
