// Stand-in for the Unity engine (module SceneManagement): scenes load empty (scenes are engine content), written from the project's callers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    internal class SceneData { public string name; public int buildIndex, handle; public bool loaded = true; }

    public struct Scene
    {
        readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public string name => m_Data?.name;
        public int handle => m_Data?.handle ?? 0;
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects()
        {
            SceneData d = m_Data;
            return EngineLoop.s_Objects.OfType<GameObject>().Where(g => !g.m_Destroyed && ReferenceEquals(g.m_Transform.m_Parent, null) && g.m_Scene == d).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static SceneData s_Active, s_DontDestroy;
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<(string name, int index, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, int, LoadSceneMode, AsyncOperation)>();
        static int s_NextHandle;
        static SceneManager() { ResetScenes(); }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Add((sceneName, -1, mode, null));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, -1, mode);
        static AsyncOperation Queue(string name, int index, LoadSceneMode mode) { var op = new AsyncOperation { m_Progress = 0.9f }; s_Pending.Add((name, index, mode, op)); return op; }


        internal static void ProcessLoads()
        {
            foreach (var p in s_Pending.ToArray())
            {
                if (p.op != null && !p.op.allowSceneActivation) continue;
                s_Pending.Remove(p);
                // Any name loads, and the new scene holds no objects, while Unity refuses a scene
                // not in the build and fills a loaded scene with its contents.
                var d = new SceneData { name = p.name ?? ("Scene" + p.index), buildIndex = p.index, handle = ++s_NextHandle };
                if (p.mode == LoadSceneMode.Single)
                {
                    foreach (SceneData old in s_Loaded.ToArray())
                    {
                        foreach (GameObject g in new Scene(old).GetRootGameObjects()) Object.DestroyImmediate(g);
                        old.loaded = false;
                        sceneUnloaded?.Invoke(new Scene(old));
                    }
                    s_Loaded.Clear();
                }
                s_Loaded.Add(d);
                if (p.mode == LoadSceneMode.Single) { Scene old = GetActiveScene(); s_Active = d; activeSceneChanged?.Invoke(old, new Scene(d)); }
                sceneLoaded?.Invoke(new Scene(d), p.mode);
                p.op?.Complete();
            }
        }

        internal static void ResetScenes()
        {
            s_Pending.Clear(); s_Loaded.Clear();
            s_Active = new SceneData { name = "SampleScene", buildIndex = 0, handle = ++s_NextHandle };
            s_Loaded.Add(s_Active);
            s_DontDestroy = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, handle = ++s_NextHandle };
        }
    }
}
