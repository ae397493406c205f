// Stand-in for the Unity engine (module Core), written from the project's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources { }
    public class TextAsset : Object { }
    public class AssetBundle : Object { }
    public class AssetBundleManifest : Object { }
    public class AssetBundleCreateRequest : AsyncOperation { }
}
