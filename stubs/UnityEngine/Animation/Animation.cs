// Stand-in for the Unity engine (module Animation): Animator keeps its parameters and current state; Animation plays clips in simulated time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Hash; internal float m_Time, m_Length;
        public float normalizedTime => m_Length > 0f ? m_Time / m_Length : 0f;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash || Animator.StringToHash("Base Layer." + name) == m_Hash;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    /// <summary>An animator whose controller accepts every parameter set on it; Play switches the current state, which lasts its clip's length (1 s without one).</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, (string name, AnimatorControllerParameterType type, object value)> m_Params = new Dictionary<int, (string, AnimatorControllerParameterType, object)>();
        int m_State; float m_StateStart; float m_StateLength = 1f;
        public static int StringToHash(string name)
        {
            uint h = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; for (int i = 0; i < 8; i++) h = (h >> 1) ^ (0xEDB88320u & (uint)-(int)(h & 1)); }
            return (int)~h;
        }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool isInitialized => isActiveAndEnabled;
        public AnimatorControllerParameter[] parameters => m_Params.Values.Select(p => new AnimatorControllerParameter { name = p.name, type = p.type }).ToArray();
        public int parameterCount => m_Params.Count;

        T Get<T>(int id) => m_Params.TryGetValue(id, out var p) && p.value is T t ? t : default;
        /// <summary>
        /// Any id is stored as a new parameter, and the hash text stands in as its name when none
        /// is known. Unity only sets parameters the controller declares and warns about any others.
        /// </summary>
        void Set(string name, int id, AnimatorControllerParameterType type, object value) => m_Params[id] = (name ?? (m_Params.TryGetValue(id, out var p) ? p.name : id.ToString()), type, value);
        public bool GetBool(int id) => Get<bool>(id);
        public void SetBool(string name, bool value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Bool, value);
        public void SetBool(int id, bool value) => Set(null, id, AnimatorControllerParameterType.Bool, value);
        public void SetFloat(int id, float value) => Set(null, id, AnimatorControllerParameterType.Float, value);
        public void SetInteger(string name, int value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(null, id, AnimatorControllerParameterType.Int, value);
        public void SetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, true);
        public void SetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, false);
        public void ResetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, false);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime, stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(stateNameHash, layer, normalizedTime, null);
        void Play(int hash, int layer, float normalizedTime, string name)
        {
            AnimationClip clip = name == null ? null : runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && c.name == name);
            m_State = hash;
            m_StateLength = clip != null && clip.length > 0f ? clip.length : 1f;
            // An infinite normalizedTime always restarts the state at zero, whereas Unity keeps an
            // already playing state at its current time. The state lasts as long as the controller
            // clip named like the state, or 1 s when there is none. A hash-only Play always gets 1
            // s.
            m_StateStart = Time.time - (float.IsInfinity(normalizedTime) ? 0f : normalizedTime * m_StateLength);
        }
        /// <summary>
        /// layerIndex is ignored. Speed scales all the time elapsed since Play, so changing it
        /// rescales time that has already passed, unlike Unity, which applies speed only from then
        /// on.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Hash = m_State, m_Time = (Time.time - m_StateStart) * speed, m_Length = m_StateLength };
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public sealed class AnimationEvent { }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>One clip inside an Animation; while enabled its time runs with Time.time times speed.</summary>
    public sealed class AnimationState
    {
        float m_Start, m_Frozen;
        bool m_Enabled;
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
        public AnimationClip clip { get; }
        public string name { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public float length => clip.length;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; float t = time; m_Enabled = value; time = t; } }
        public float time { get => m_Enabled ? m_Frozen + (Time.time - m_Start) * speed : m_Frozen; set { m_Frozen = value; m_Start = Time.time; } }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        /// <summary>
        /// There is no wrap mode here, so a clip stops counting as playing once its time reaches
        /// its length, even where Unity would loop it.
        /// </summary>
        internal bool Running => m_Enabled && time < length;
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> m_States = new List<AnimationState>();
        public AnimationState this[string name] => m_States.FirstOrDefault(s => s.name == name);
        public void AddClip(AnimationClip clip, string newName) { RemoveClip(newName); m_States.Add(new AnimationState(clip, newName)); }
        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);
        public void RemoveClip(AnimationClip clip) => m_States.RemoveAll(s => s.clip == clip);
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public bool IsPlaying(string name) => this[name]?.Running ?? false;
        public bool Play(string animation)
        {
            AnimationState st = this[animation];
            if (st == null) return false;
            // Every other state is stopped, whatever its layer, whereas Unity's default play mode
            // stops only the states on the same layer.
            foreach (AnimationState s in m_States) if (s != st) { s.enabled = false; s.weight = 0f; }
            st.time = 0f; st.enabled = true; st.weight = 1f;
            return true;
        }
        /// <summary>
        /// There is no fade: the clip switches at once, just as Play does.
        /// </summary>
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);
        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f)
        {
            AnimationState st = this[animation];
            if (st == null) return;
            if (!st.enabled) { st.time = 0f; st.enabled = true; }
            st.weight = targetWeight;
        }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public IEnumerator GetEnumerator() => m_States.ToList().GetEnumerator();
    }
}
