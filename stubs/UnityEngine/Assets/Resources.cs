// Stand-in for the Unity engine (modules Core, AssetBundle): Resources reads text assets from the program's Resources folder; asset bundles load from files and hold no decodable assets.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; m_Name = name; }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public override string ToString() => text;
    }

    /// <summary>Assets under AppContext.BaseDirectory/Resources, by path without extension; text assets (.json, .txt, .bytes, ...) are the only kind there is.</summary>
    public static class Resources
    {
        static readonly string[] s_Text = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        static TextAsset Read(string file) => new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) || string.IsNullOrEmpty(path)) return null;
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? ""), name = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name && s_Text.Contains(Path.GetExtension(f).ToLowerInvariant()));
            return file == null ? null : Read(file);
        }
    }

    /// <summary>A bundle file that exists loads as a bundle named after it; the stand-in cannot decode engine assets, so it lists and yields none.</summary>
    public class AssetBundle : Object
    {
        internal static AssetBundle FromData(string name, byte[] data) => new AssetBundle { m_Name = name };
        public bool isStreamedSceneAssetBundle => false;
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? FromData(Path.GetFileName(path), null) : null;
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) { var r = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) }; r.Complete(); return r; }
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object[] LoadAssetWithSubAssets(string name) => new Object[0];
        public string[] GetAllAssetNames() => new string[0];
        public string[] GetAllScenePaths() => new string[0];
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }
    public class AssetBundleCreateRequest : AsyncOperation { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleManifest : Object
    {
        public string[] GetAllAssetBundles() => new string[0];
        public Hash128 GetAssetBundleHash(string assetBundleName) => default;
    }
}
