/*
 * Lets any thread run actions on Unity's main thread. Awake records the main thread. Dispatch runs
 * the action at once when called on that thread, and otherwise queues it. Update runs the queued
 * actions in order on the main thread.
 */
using System;
using System.Threading;
using UnityEngine;

namespace BrisaTec.Util
{
    public class MainThreadDispatcher : GlobalSingleton<MainThreadDispatcher>
    {
        public float DispatchPerFrameSec = 0.3f;
        public Thread MainThread { get; private set; }
        private ConcurrentQueue<Action> PendingTasks = new ConcurrentQueue<Action>();

        public static bool IsMainThread
        {
            get
            {
                return Instance.MainThread == Thread.CurrentThread;
            }
        }

        /// <summary>
        /// Awake runs on the main thread, so the current thread is recorded as main; nothing is
        /// recorded when base Awake returns false.
        /// </summary>
        public override bool Awake()
        {
            if (!base.Awake())
            {
                return false;
            }
            MainThread = Thread.CurrentThread;
            return true;
        }

        public void Dispatch(Action action)
        {
            // If this is the main thread, then just run the action directly.
            if (Thread.CurrentThread == MainThread)
            {
                action.Invoke();
            }
            else
            {
                // Queued actions run in first-in first-out order during a later Update.
                PendingTasks.Enqueue(action);
            }
        }

        private void Update()
        {
            float startTime = Time.time;
            Action task;
            while (PendingTasks.TryDequeue(out task))
            {
                task.Invoke();

                if (Time.time > startTime + DispatchPerFrameSec)
                {
                    break;
                }
            }
        }
    }
}
