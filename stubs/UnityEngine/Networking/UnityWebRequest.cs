// Stand-in for the Unity engine (module UnityWebRequest): real HTTP through System.Net.Http, and file:// reads; the request runs in the background and completes on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST";
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>();
        Dictionary<string, string> m_ResponseHeaders;
        Task m_Task;
        CancellationTokenSource m_Cancel = new CancellationTokenSource();
        volatile bool m_Done;

        public UnityWebRequest() : this(null, kHttpVerbGET) { }
        public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// The flag is stored but the request never reads it, unlike Unity, where it chose chunked
        /// transfer encoding for the upload.
        /// </summary>
        public bool chunkedTransfer { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;
        public bool isDone => m_Done;
        public float downloadProgress => m_Done ? 1f : m_Task == null ? -1f : 0f;
        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;
        public string GetResponseHeader(string name) => m_ResponseHeaders == null ? null : m_ResponseHeaders.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders == null ? null : new Dictionary<string, string>(m_ResponseHeaders);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Track(() => m_Done);
            m_Task = Task.Run(Run);
            return op;
        }
        public void Abort() { if (!m_Done) { m_Cancel.Cancel(); } }

        async Task Run()
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    if (File.Exists(uri.LocalPath)) { responseCode = 200; Finish(File.ReadAllBytes(uri.LocalPath), new Dictionary<string, string>()); }
                    else Fail("Cannot connect to destination host");
                    return;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (uploadHandler != null) { msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]); if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType); }
                    foreach (var h in m_RequestHeaders)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) { msg.Content ??= new ByteArrayContent(new byte[0]); msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                    if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using (HttpResponseMessage resp = await s_Client.SendAsync(msg, m_Cancel.Token))
                    {
                        responseCode = (long)resp.StatusCode;
                        var headers = new Dictionary<string, string>();
                        foreach (var h in resp.Headers.Concat(resp.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                        byte[] body = await resp.Content.ReadAsByteArrayAsync();
                        if (responseCode >= 400) error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                        Finish(body, headers);
                    }
                }
            }
            catch (OperationCanceledException) { Fail(timeout > 0 && !m_Cancel.IsCancellationRequested ? "Request timeout" : "Request aborted"); }
            catch (Exception e) { Fail(e is HttpRequestException ? "Cannot connect to destination host" : e.Message); }
        }
        void Finish(byte[] body, Dictionary<string, string> headers)
        {
            m_ResponseHeaders = headers;
            downloadHandler?.Receive(body);
            m_Done = true;
        }
        void Fail(string message) { error = message; isNetworkError = true; responseCode = 0; m_Done = true; }

        public void Dispose() { m_Cancel.Cancel(); downloadHandler?.Dispose(); uploadHandler?.Dispose(); }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; private set; }
        internal virtual void Receive(byte[] body) { m_Data = body; isDone = true; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Stored but never used: the texture below is always built readable, unlike Unity, where
        /// passing false yields a texture whose pixels cannot be read back from script.
        /// </summary>
        readonly bool m_Readable;
        Texture2D m_Texture;
        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }
        public Texture2D texture { get { if (m_Texture == null && data != null) { m_Texture = new Texture2D(2, 2); if (!m_Texture.LoadImage(data)) m_Texture = null; } return m_Texture; } }
    }
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        internal string m_Url;
        public AssetBundle assetBundle => isDone && data != null && data.Length > 0 ? AssetBundle.FromData(Path.GetFileName(new Uri(m_Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(m_Url).LocalPath : m_Url), data) : null;
        public static AssetBundle GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAssetBundle)?.assetBundle;
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; contentType = "application/octet-stream"; } }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle { m_Url = uri }, null);
        /// <summary>
        /// The hash and crc are ignored here and the plain download runs, unlike Unity, which uses
        /// the hash for its asset bundle cache and rejects a bundle whose CRC does not match.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc = 0) => GetAssetBundle(uri);
    }
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}

namespace UnityEngine
{
    /// <summary>The old download class: yield it, then read its bytes, text or texture.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest m_Request;
        public WWW(string url) { m_Request = new Networking.UnityWebRequest(url, "GET", new Networking.DownloadHandlerBuffer(), null); m_Request.SendWebRequest(); }
        public override bool keepWaiting => !m_Request.isDone;
        public byte[] bytes => m_Request.downloadHandler.data;
        public Texture2D texture { get { var t = new Texture2D(2, 2); return bytes != null && t.LoadImage(bytes) ? t : null; } }
        /// <summary>
        /// This gives the same readable texture as texture, unlike Unity, where this property
        /// returns a texture that is not readable from script.
        /// </summary>
        public Texture2D textureNonReadable => texture;
        public void Dispose() => m_Request.Dispose();
    }
}
