// Stand-in for the Unity engine (module Core): GameObject, written from the project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_Active = true;
        internal SceneData m_Scene;
        string m_Tag = "Untagged";

        public GameObject() : this(null) { }
        public GameObject(string name)
        {
            m_Name = name ?? "New Game Object";
            m_Scene = SceneManager.s_Active;
            m_Transform = new Transform();
            Attach(m_Transform);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, whereas Unity throws a UnityException when
        /// the tag is not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value; }
        /// <summary>
        /// Only the strings are compared here, so an undefined tag just gives false in this stub;
        /// Unity logs an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (ReferenceEquals(m_Transform.m_Parent, null) || m_Transform.m_Parent.m_GO.activeInHierarchy);
        public Scene scene => new Scene(m_Transform.root.m_GO.m_Scene);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy) EngineLoop.HierarchyChanged(this, !was);
        }

        internal void Attach(Component c) { c.m_GO = this; m_Components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return null;
                return m_Transform.ReplaceWith((Transform)Activator.CreateInstance(type, true));
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            EngineLoop.InitSerialized(c);
            Attach(c);
            if (activeInHierarchy) EngineLoop.Activate(c);
            return c;
        }

        IEnumerable<Component> Live => m_Components.Where(c => !c.m_Destroyed);
        public T GetComponent<T>() { foreach (Component c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live.OfType<T>()); }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform ch in m_Transform.m_Children.ToArray()) foreach (GameObject g in ch.m_GO.Tree(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> Ancestry() { for (Transform t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent) yield return t.m_GO; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Live).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Live).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => Ancestry().Where(g => g.activeInHierarchy).SelectMany(g => g.Live).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestry().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Live).OfType<T>().ToArray();

        public void SendMessage(string methodName, object value)
        {
            bool any = false;
            foreach (Component c in Live.ToArray()) any |= EngineLoop.Send(c, methodName, value);
            if (!any) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in EngineLoop.s_Objects.ToArray())
                if (o is GameObject g && !g.m_Destroyed && g.activeInHierarchy && (name.StartsWith("/") ? PathOf(g) == name.Substring(1) : ("/" + PathOf(g)).EndsWith("/" + name))) return g;
            return null;
        }
        static string PathOf(GameObject g) => string.Join("/", g.Ancestry().Reverse().Select(a => a.m_Name));
    }
}
