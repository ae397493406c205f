// Stand-in for the Unity engine (module UnityWebRequest), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable { public void Dispose() { } }
    public class UnityWebRequestAsyncOperation : AsyncOperation { }
    public class DownloadHandler { }
    public class DownloadHandlerBuffer : DownloadHandler { }
    public class DownloadHandlerTexture : DownloadHandler { }
    public class DownloadHandlerAssetBundle : DownloadHandler { }
    public class UploadHandler { }
    public class UploadHandlerRaw : UploadHandler { }
    public static class UnityWebRequestAssetBundle { }
    public static class UnityWebRequestTexture { }
}
