/*
 * Matches reply messages to the callbacks registered for their token, each callback running at
 * most once. GetToken issues a nonzero token, Register stores the callback with its owner
 * GameObject and issue time, and Activate removes the entry and runs the callback for an incoming
 * message. Prune removes entries older than an age, and Exit removes every entry; both invoke the
 * removed callbacks with a null message and context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec
{
    public class ResponseTable
    {
        private long cur = 0;

        public ulong GetToken()
        {
            ulong tok;
            do
            {
                // Interlocked keeps tokens unique across threads; the loop skips 0 so zero is
                // never issued.
                tok = (ulong) Interlocked.Increment(ref cur);
            } while (tok == 0);
            return tok;
        }

        /// <summary>
        /// A token already present is not replaced; the first registration stays.
        /// </summary>
        private void register(GameObject gameObject, ulong tok, Action<NetMessage, CallbackContext> callback)
        {
            if (XDebug.Verify(!data.ContainsKey(tok)))
            {
                data.Add(tok, new Entry(gameObject, callback));
            }
        }

        private void unregister(ulong tok)
        {
            data.Remove(tok);
        }

        public ulong Register(MonoBehaviour behaviour, Action<NetMessage, CallbackContext> callback)
        {
            ulong tok = GetToken();
            register(behaviour != null ? behaviour.gameObject : null, tok, callback);
            return tok;
        }

        /// <summary>
        /// Registers under a caller-supplied token, such as one taken earlier from GetToken.
        /// </summary>
        public void Register(MonoBehaviour behaviour, ulong tok, Action<NetMessage, CallbackContext> callback)
        {
            register(behaviour != null ? behaviour.gameObject : null, tok, callback);
        }

        public void Unregister(ulong tok)
        {
            unregister(tok);
        }

        public string Activate(NetMessage message)
        {
            bool messageHandled;
            return Activate(message.Token, message, out messageHandled);
        }

        public string Activate(NetMessage message, out bool messageHandled)
        {
            return Activate(message.Token, message, out messageHandled);
        }

        /// <summary>
        /// Returns null when no entry exists or the callback returns, and the exception text when
        /// the callback throws. messageHandled is true only if the callback called
        /// MarkMessageHandled.
        /// </summary>
        public string Activate(ulong tok, NetMessage message, out bool messageHandled)
        {
            if (!data.TryGetValue(tok, out Entry entry))
            {
                messageHandled = false;
                return null;
            }

            // Removing before the call makes a callback run at most once, even if it throws.
            data.Remove(tok);

            // An entry registered without a behaviour has a null owner and skips this check;
            // otherwise the entry is dropped unused once its owner fails ExistsInScene.
            if (entry.GameObject != null && !entry.GameObject.ExistsInScene())
            {
                XDebug.Log("Skip calling response due to null registered gameObject");
                messageHandled = false;
                return null;
            }

            if (entry.Callback != null)
            {
                CallbackContext context = new CallbackContext(tok, entry.IssueTime);
                try
                {
                    entry.Callback(message, context);

                    messageHandled = context.MessageHandled;
                }
                catch (Exception e)
                {
                    messageHandled = false;
                    return string.Format("Uncaught exception in response table callback: {0}", e);
                }
            }
            else
            {
                messageHandled = false;
            }

            return null;
        }

        /// <summary>
        /// Keys are collected first because a Dictionary throws if it is changed while being
        /// enumerated.
        /// </summary>
        private void prune(Predicate<Entry> predicate)
        {
            // Need to copy keys before iterating over and deleting elements
            List<ulong> listTokens = new List<ulong>();
            foreach (var kvp in data)
            {
                if (predicate(kvp.Value))
                {
                    listTokens.Add(kvp.Key);
                }
            }

            foreach (ulong key in listTokens)
            {
                if (data.TryGetValue(key, out Entry entry))
                {
                    data.Remove(key);

                    // A null message and a null context tell the callback that no reply came.
                    entry.Callback?.Invoke(null, null);
                }
            }
        }

        /// <summary>
        /// age uses the same millisecond clock as IssueTime; an entry issued at 1000 is pruned at
        /// 6500 with age 5000, since 5500 &gt; 5000.
        /// </summary>
        public void Prune(long age)
        {
            long now = XTime.Milliseconds;
            prune(entry => now - entry.IssueTime > age);
        }

        public void Exit()
        {
            prune(entry => true);
        }

        private class Entry
        {
            public Action<NetMessage, CallbackContext> Callback;
            public long IssueTime;
            public GameObject GameObject;

            public Entry(GameObject gameObject, Action<NetMessage, CallbackContext> callback)
            {
                GameObject = gameObject;
                Callback = callback;
                IssueTime = XTime.Milliseconds;
            }
        }

        /// <summary>
        /// Passed to the callback; MarkMessageHandled sets the flag Activate reads after the call
        /// returns.
        /// </summary>
        public class CallbackContext
        {
            public bool MessageHandled { get; private set; }
            public ulong Token { get; private set; }
            public long IssueTime { get; private set; }

            public CallbackContext(ulong token, long issueTime)
            {
                Token = token;
                IssueTime = issueTime;
            }

            public void MarkMessageHandled()
            {
                MessageHandled = true;
            }
        }

        private readonly Dictionary<ulong, Entry> data = new Dictionary<ulong, Entry>();
    }
}
