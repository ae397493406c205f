// Stand-in for the Unity engine (module Core): Object, Component, Behaviour, MonoBehaviour, ScriptableObject, written from the project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

    public class Object
    {
        static int s_NextId;
        internal bool m_Destroyed;
        internal string m_Name = "";
        internal int m_Id = ++s_NextId;
        internal static int NextId() => ++s_NextId;

        public Object() { lock (EngineLoop.s_Objects) EngineLoop.s_Objects.Add(this); }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GO, null) ? c.m_GO.m_Name : m_Name;
            set { if (this is Component c && !ReferenceEquals(c.m_GO, null)) c.m_GO.m_Name = value; else m_Name = value; }
        }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object x, Object y) { bool a = Dead(x), b = Dead(y); return a || b ? a && b : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// With a delay of zero or less, this stub destroys the object at once through the same
        /// path as DestroyImmediate, so it reads as destroyed on the very next line. Unity defers
        /// such a Destroy until after the current Update loop, though always before rendering.
        /// </summary>
        public static void Destroy(Object obj, float t) { if (t <= 0f) EngineLoop.DestroyNow(obj); else EngineLoop.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// This stub ignores allowDestroyingAssets, whereas Unity refuses to destroy an asset
        /// unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// This stub moves the root of the target's hierarchy into the persistent scene even when
        /// target sits under a parent. Unity's DontDestroyOnLoad only works for root GameObjects or
        /// for components on root GameObjects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.s_DontDestroy;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false).Cast<T>().ToArray();
        static IEnumerable<Object> Find(Type type, bool inactive) => EngineLoop.s_Objects.ToArray().Where(o => !o.m_Destroyed && type.IsInstanceOfType(o)
            && (inactive || (o is Component c ? !ReferenceEquals(c.m_GO, null) && c.m_GO.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)));

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => EngineLoop.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, true, position, rotation);

        internal virtual void EngineCloned(Object source) { }
    }

    public class Component : Object
    {
        internal GameObject m_GO;
        internal bool m_Awoken, m_EnableCalled, m_Started;
        public GameObject gameObject => m_GO;
        public Transform transform => m_GO?.m_Transform;
        public bool CompareTag(string tag) => m_GO.CompareTag(tag);
        public T GetComponent<T>() => m_GO.GetComponent<T>();
        public T[] GetComponents<T>() => m_GO.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GO.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GO.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GO.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GO.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GO.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GO.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GO.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value) => m_GO.SendMessage(methodName, value);
        internal virtual bool EngineEnabled => true;
        internal virtual void EngineOnEnable() { }
        internal virtual void EngineOnDisable() { }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!ReferenceEquals(m_GO, null) && !m_Destroyed && m_GO.activeInHierarchy) { if (value) EngineLoop.Activate(this); else EngineLoop.Disable(this); }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !ReferenceEquals(m_GO, null) && m_GO.activeInHierarchy;
        internal override bool EngineEnabled => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopRoutines(this, c => ReferenceEquals(c, routine));
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopRoutines(this, c => ReferenceEquals(c.m_Routine, routine));
        public void StopAllCoroutines() => EngineLoop.StopRoutines(this, c => true);

        public void Invoke(string methodName, float time) => EngineLoop.s_Invokes.Add(new EngineLoop.Invocation { owner = this, method = methodName, at = Time.time + time, repeat = -1f });
        public void CancelInvoke(string methodName) => EngineLoop.s_Invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Name = "";
            EngineLoop.InitSerialized(so);
            EngineLoop.Send(so, "Awake");
            if (!so.m_Destroyed) EngineLoop.Send(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public interface ISerializationCallbackReceiver { void OnBeforeSerialize(); void OnAfterDeserialize(); }
}
