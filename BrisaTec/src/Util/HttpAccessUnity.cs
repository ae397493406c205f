/*
 * Runs HTTP requests on a Unity GameObject that persists across scenes. Request starts a coroutine
 * that builds a UnityWebRequest from the method, URL, joined headers and a fully buffered body,
 * then waits for it to finish. The coroutine reports to the callback either a network error or a
 * HttpResponseMessageBasic holding the status code, lower-cased grouped headers and raw response
 * bytes. Instances come from CreateInstance, and Dispose destroys the GameObject, which in Unity
 * also stops its running coroutines.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Util
{
    public class HttpAccessUnity : MonoBehaviour, IHttpAccess
    {
        #region CREATE INSTANCE
        /// <summary>
        /// DontDestroyOnLoad keeps the object alive across scene loads, so pending request
        /// coroutines are not cut off by a scene change.
        /// </summary>
        public static HttpAccessUnity CreateInstance()
        {
            var goNew = new GameObject("HttpAccessUnity");
            DontDestroyOnLoad(goNew);
            return goNew.AddComponent<HttpAccessUnity>();
        }
        public void Dispose()
        {
            Destroy(gameObject);
        }
        #endregion

        #region HTTP
        /// <summary>
        /// Http request
        /// </summary>
        /// <param name="method">GET,POST,PUT,HEAD,DELETE</param>
        /// <param name="url">address of the resource</param>
        /// <param name="body">data to be sent</param>
        public void Request(string method, string url, Dictionary<string, IEnumerable<string>> headers, Stream body, System.Action<XResult<IHttpResponse>> callback)
        {
            this.StartCoroutine(this.DoRequest(method, url, headers, body, callback));
        }

        System.Collections.IEnumerator DoRequest(string method, string url, Dictionary<string, IEnumerable<string>> headers, Stream body, System.Action<XResult<IHttpResponse>> callback)
        {
            UnityWebRequest webRequest = new UnityWebRequest(url, method);

            // headers
            if (null != headers)
            {
                foreach (var item in headers)
                {
                    // Several values for one header go out as a single comma-joined value; for
                    // example, Accept with ["a","b"] is sent as "a,b".
                    webRequest.SetRequestHeader(item.Key, string.Join(",", item.Value));
                }
            }

            // upload
            UploadHandler handlerUpload = null;
            if (null != body)
            {
                using (var ms = new MemoryStream())
                {
                    // The body is copied from its current position into memory because
                    // UploadHandlerRaw takes a byte array; the caller's stream is not disposed
                    // here.
                    body.CopyTo(ms);

                    handlerUpload = new UploadHandlerRaw(ms.ToArray());
                    handlerUpload.contentType = "application/octet-stream";
                }
            }
            try
            {
                // download
                using (DownloadHandlerBuffer handlerDownload = new DownloadHandlerBuffer())
                {
                    if (null != handlerUpload)
                    {
                        webRequest.uploadHandler = handlerUpload;
                    }
                    webRequest.downloadHandler = handlerDownload;

                    // Request and wait for the desired page.
                    yield return webRequest.SendWebRequest();
                    // Only network errors fail the call; HTTP error statuses such as 404 still
                    // produce a result holding that status code.
                    if (webRequest.isNetworkError)
                    {
                        callback?.Invoke(XResult<IHttpResponse>.FromError("Network error"));
                        yield break;
                    }

                    Dictionary<string, IEnumerable<string>> respondHeaders = new Dictionary<string, IEnumerable<string>>();
                    // Names are lower-cased so that variants such as "Content-Type" and
                    // "content-type" merge into one key, each value being appended to that key's
                    // list.
                    foreach (var item in webRequest.GetResponseHeaders())
                    {
                        string keyStr = item.Key.ToLower();
                        IEnumerable<string> listArrayStr;
                        if (!respondHeaders.TryGetValue(keyStr, out listArrayStr))
                        {
                            listArrayStr = new List<string>();
                            respondHeaders[keyStr] = listArrayStr;
                        }

                        // since the respondHeaders is a IEnumerable<string>, so we make big assumption. I assume it is List<string>
                        (listArrayStr as List<string>).Add(item.Value);
                    }
                    var resp = new HttpResponseMessageBasic((HttpStatusCode)webRequest.responseCode, respondHeaders, webRequest.downloadHandler.data);
                    callback?.Invoke(XResult.FromResult<IHttpResponse>(resp));
                }
            }
            finally
            {
                // The finally block releases the upload handler on both the network-error exit and
                // normal completion, while the download handler is released by its using block.
                SafeDispose.Dispose(ref handlerUpload);
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds a finished response; the constructor's headers argument replaces the empty default
    /// dictionary.
    /// </summary>
    class HttpResponseMessageBasic : IHttpResponse
    {
        public HttpResponseMessageBasic(HttpStatusCode statusCode, Dictionary<string, IEnumerable<string>> headers, byte[] content)
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; set; }

        public Dictionary<string, IEnumerable<string>> Headers { get; set; } = new Dictionary<string, IEnumerable<string>>();

        public byte[] Content { get; set; }
    }
}
