// Stand-in for the Unity engine (module Core): coroutines and yield instructions, written from the project's callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal bool m_Done;
        internal object m_Wait;
        internal int m_Frame;
        internal Coroutine m_Parent;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
        public override void Reset() { m_Until = -1f; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> m_Ready;
        internal float m_Progress;
        bool m_Done;
        public bool isDone { get { if (!m_Done && m_Ready != null && m_Ready()) Complete(); return m_Done; } }
        public float progress => m_Done ? 1f : m_Progress;
        /// <summary>
        /// Only stored: isDone and progress never read it, whereas Unity holds a scene load near
        /// 0.9 until it is set true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        internal void Complete() { if (m_Done) return; m_Done = true; }
        static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();
        internal void Track(Func<bool> ready) { m_Ready = ready; s_Pending.Add(this); }
        internal static void Poll() { foreach (AsyncOperation op in s_Pending.ToArray()) if (op.isDone) s_Pending.Remove(op); }
        internal static void Clear() => s_Pending.Clear();
    }
}
