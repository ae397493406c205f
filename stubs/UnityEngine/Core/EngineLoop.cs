// Stand-in for the Unity engine (module Core): the player loop that tests and examples step, with object lifecycle, cloning and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<Object> s_Objects = new List<Object>();
        internal static readonly List<Coroutine> s_Routines = new List<Coroutine>();
        internal static readonly List<Invocation> s_Invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, float>> s_Doomed = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static double s_FixedAccum;
        internal class Invocation { public MonoBehaviour owner; public string method; public float at, repeat; }
        enum Phase { Fixed, Update, End }

        /// <summary>One frame: scene loads, time and audio advance, Start, FixedUpdate(s), Update, coroutines, Invoke, LateUpdate, end-of-frame coroutines.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            SceneManager.ProcessLoads();
            lock (s_Objects) s_Objects.RemoveAll(o => o.m_Destroyed);
            Time.Advance(deltaTime);
            AudioSettings.Advance(deltaTime);
            foreach (MonoBehaviour b in Behaviours())
                if (!b.m_Started && b.m_EnableCalled && !b.m_Destroyed) { b.m_Started = true; Send(b, "Start"); }
            s_FixedAccum += deltaTime * Time.timeScale;
            // s_FixedAccum grows by the raw deltaTime, so one long step runs every fixed step it
            // covers, whereas Unity caps the catch-up with Time.maximumDeltaTime.
            while (s_FixedAccum >= Time.fixedDeltaTime - 1e-6)
            {
                s_FixedAccum -= Time.fixedDeltaTime;
                Time.FixedStep();
                Call("FixedUpdate");
                RunRoutines(Phase.Fixed);
            }
            Time.s_InFixed = false;
            AsyncOperation.Poll();
            Call("Update");
            RunRoutines(Phase.Update);
            foreach (Invocation i in s_Invokes.ToArray())
            {
                if (i.owner == null) { s_Invokes.Remove(i); continue; }
                if (Time.time < i.at) continue;
                if (i.repeat > 0f) i.at += i.repeat; else s_Invokes.Remove(i);
                Send(i.owner, i.method);
            }
            foreach (var d in s_Doomed.ToArray()) if (Time.time >= d.Value) { s_Doomed.Remove(d); DestroyNow(d.Key); }
            Call("LateUpdate");
            RunRoutines(Phase.End);
        }

        public static void Run(int frames, float deltaTime = 0.02f) { for (int i = 0; i < frames; i++) Step(deltaTime); }

        /// <summary>Destroys every object, clears the scenes, coroutines and timers, and resets time and the audio clock.</summary>
        public static void Reset()
        {
            foreach (GameObject g in s_Objects.ToArray().OfType<GameObject>()) if (!g.m_Destroyed && ReferenceEquals(g.m_Transform.m_Parent, null)) DestroyNow(g);
            foreach (Object o in s_Objects.ToArray()) if (!o.m_Destroyed) DestroyNow(o);
            s_Objects.Clear(); s_Routines.Clear(); s_Invokes.Clear(); s_Doomed.Clear(); AsyncOperation.Clear();
            s_FixedAccum = 0;
            SceneManager.ResetScenes();
            Time.ResetTime();
            AudioSettings.ResetClock();
            Application.ResetQuit();
        }

        static IEnumerable<MonoBehaviour> Behaviours() => s_Objects.ToArray().OfType<MonoBehaviour>();
        static void Call(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
                if (b.m_Started && b.m_EnableCalled && !b.m_Destroyed) Send(b, message);
        }

        internal static MethodInfo FindMethod(Type type, string name, int args = -1)
        {
            for (Type t = type; t != null && !IsEngine(t); t = t.BaseType)
            {
                MethodInfo best = null;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name != name || m.IsGenericMethodDefinition || (args < 0 ? n > 1 : n != args)) continue;
                    if (best == null || n < best.GetParameters().Length) best = m;
                }
                if (best != null) return best;
            }
            return null;
        }

        internal static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine");

        internal static bool Send(Object target, string name, object arg = null)
        {
            var key = (target.GetType(), name);
            if (!s_Methods.TryGetValue(key, out MethodInfo m)) s_Methods[key] = m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            return true;
        }

        internal static void Activate(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
                if (c.m_Destroyed || !c.m_GO.activeInHierarchy) return;
            }
            if (c.EngineEnabled && !c.m_EnableCalled) { c.m_EnableCalled = true; c.EngineOnEnable(); Send(c, "OnEnable"); }
        }

        internal static void Disable(Component c)
        {
            if (!c.m_EnableCalled) return;
            c.m_EnableCalled = false;
            Send(c, "OnDisable");
            c.EngineOnDisable();
        }

        internal static void HierarchyChanged(GameObject go, bool active)
        {
            foreach (GameObject g in go.Tree(true).ToList())
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (active) { if (g.activeInHierarchy) Activate(c); }
                    else { Disable(c); if (c is MonoBehaviour mb) StopRoutines(mb, r => true); }
                }
        }

        internal static void DestroyLater(Object obj, float t) { if (!ReferenceEquals(obj, null)) s_Doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    List<GameObject> tree = go.Tree(true).ToList();
                    foreach (GameObject g in tree) foreach (Component c in g.m_Components.ToArray()) Disable(c);
                    foreach (GameObject g in tree) foreach (Component c in g.m_Components.ToArray()) if (c.m_Awoken && !c.m_Destroyed) Send(c, "OnDestroy");
                    foreach (GameObject g in tree) { foreach (Component c in g.m_Components) Kill(c); Kill(g); }
                    Transform p = go.m_Transform.m_Parent;
                    if (!ReferenceEquals(p, null)) p.m_Children.Remove(go.m_Transform);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    Disable(c);
                    if (c.m_Awoken) Send(c, "OnDestroy");
                    Kill(c);
                    c.m_GO.m_Components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable"); Send(so, "OnDestroy"); Kill(so);
                    break;
                default:
                    Kill(obj);
                    break;
            }
        }
        static void Kill(Object o) { o.m_Destroyed = true; if (o is MonoBehaviour mb) StopRoutines(mb, r => true); }

        // ---- coroutines ----
        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine, Coroutine parent = null)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || !owner.m_GO.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_Parent = parent };
            s_Routines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            bool more;
            try { more = c.m_Routine.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); more = false; }
            if (c.m_Done) return;
            if (!more) { Finish(c); return; }
            object y = c.m_Routine.Current;
            c.m_Frame = Time.frameCount;
            if (y is IEnumerator nested) { c.m_Wait = StartRoutine(c.m_Owner, nested, c) ?? (object)null; return; }
            c.m_Wait = y is WaitForSeconds w ? Time.time + w.m_Seconds : y;
        }

        static void Finish(Coroutine c) { c.m_Done = true; s_Routines.Remove(c); }

        static bool Ready(Coroutine c, Phase p)
        {
            switch (c.m_Wait)
            {
                case WaitForFixedUpdate _: return p == Phase.Fixed;
                case WaitForEndOfFrame _: return p == Phase.End;
                case float until: return p == Phase.Update && Time.time >= until;
                case Coroutine child: return p == Phase.Update && child.m_Done;
                case AsyncOperation op: return p == Phase.Update && op.isDone;
                default: return p == Phase.Update && Time.frameCount > c.m_Frame;
            }
        }

        static void RunRoutines(Phase p)
        {
            foreach (Coroutine c in s_Routines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner.m_Destroyed || !c.m_Owner.m_GO.activeInHierarchy) { Finish(c); continue; }
                if (Ready(c, p)) Advance(c);
            }
        }

        internal static void StopRoutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in s_Routines.ToArray())
                if (c.m_Owner == (object)owner && c.m_Parent == null && match(c)) Stop(c);
        }
        static void Stop(Coroutine c)
        {
            Finish(c);
            foreach (Coroutine ch in s_Routines.ToArray()) if (ch.m_Parent == c) Stop(ch);
        }

        // ---- Instantiate ----
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_GO;
            if (src == null)
            {
                Object o;
                if (original is ScriptableObject) { o = (Object)Activator.CreateInstance(original.GetType(), true); CopyFields(original, o, new Dictionary<Object, Object>()); }
                else { o = (Object)s_MemberwiseClone.Invoke(original, null); o.m_Id = Object.NextId(); s_Objects.Add(o); o.EngineCloned(original); }
                o.m_Name = original.m_Name + "(Clone)";
                if (o is ScriptableObject) { Send(o, "Awake"); Send(o, "OnEnable"); }
                return o;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(src, map);
            copy.m_Name = src.m_Name + "(Clone)";
            foreach (var kv in map) if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
            bool active = copy.m_Active;
            copy.m_Active = false;
            if (parent != null) copy.m_Transform.SetParent(parent, pos.HasValue || worldStays);
            if (pos.HasValue) { copy.m_Transform.position = pos.Value; copy.m_Transform.rotation = rot.Value; }
            copy.m_Active = active;
            if (copy.activeInHierarchy) HierarchyChanged(copy, true);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.m_Name) { layer = src.layer, tag = src.tag, m_Active = src.m_Active };
            map[src] = g;
            if (src.m_Transform.GetType() != typeof(Transform)) g.m_Transform.ReplaceWith((Transform)Activator.CreateInstance(src.m_Transform.GetType(), true));
            g.m_Transform.CopyFrom(src.m_Transform);
            map[src.m_Transform] = g.m_Transform;
            foreach (Component c in src.m_Components)
            {
                if (c.m_Destroyed || c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform ch in src.m_Transform.m_Children)
            {
                GameObject cg = CloneTree(ch.m_GO, map);
                cg.m_Transform.m_Parent = g.m_Transform;
                cg.m_Scene = null;
                g.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return g;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (!engine && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || typeof(Delegate).IsAssignableFrom(f.FieldType))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.GetValue(dst), map, depth, engine));
                }
            }
            if (dst is Object o && !(dst is MonoBehaviour)) o.EngineCloned((Object)src);
        }

        /// <summary>As the engine's serializer does: null serialized strings, arrays, lists and [Serializable] class fields are filled before Awake.</summary>
        internal static void InitSerialized(object o, int depth = 0)
        {
            // Stops after eight nested levels (depths 0 to 7), while Unity's serializer allows up
            // to ten.
            if (depth > 7) return;
            for (Type t = o.GetType(); t != null && t != typeof(object) && !IsEngine(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    Type ft = f.FieldType;
                    object v = f.GetValue(o);
                    if (v == null)
                    {
                        if (ft == typeof(string)) v = "";
                        else if (ft.IsArray && ft.GetArrayRank() == 1) v = Array.CreateInstance(ft.GetElementType(), 0);
                        else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(ft);
                        else if (ft.IsClass && !ft.IsAbstract && !typeof(Object).IsAssignableFrom(ft) && ft.IsDefined(typeof(SerializableAttribute), false) && ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                            v = Activator.CreateInstance(ft, true);
                        if (v == null) continue;
                        f.SetValue(o, v);
                    }
                    if (ft.IsClass && !(v is string) && !(v is Object) && ft.IsDefined(typeof(SerializableAttribute), false)) InitSerialized(v, depth + 1);
                }
        }

        static object CopyValue(object v, object fresh, Dictionary<Object, Object> map, int depth, bool engine)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), null, map, depth + 1, engine), i);
                    return arr;
                case IList l when v.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) list.Add(CopyValue(e, null, map, depth + 1, engine));
                    return list;
                case IEnumerable _ when engine && v.GetType().Namespace == "System.Collections.Generic":
                    return Activator.CreateInstance(v.GetType(), v);
                // The copy keeps the destination's own event or gets a new one, so listeners set
                // on the original are not carried over, whereas Unity's Instantiate copies
                // serialized persistent listeners.
                case Events.UnityEventBase _:
                    return fresh ?? Activator.CreateInstance(v.GetType(), true);
            }
            Type t = v.GetType();
            if (engine || t.IsValueType || depth > 7 || !t.IsDefined(typeof(SerializableAttribute), false) || IsEngine(t)) return engine || t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false) ? v : fresh;
            object copy = fresh ?? Activator.CreateInstance(t, true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
