/*
 * Pools Voice objects and records which are sounding. Active holds Playing voices and Inactive
 * holds Mute, Limited and Paused ones. Stopped voices go onto a stack for reuse. When culling is
 * enabled, each transition also updates the parent object's activeVoices and inActiveVoices, which
 * the object's voice-limit checks read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    public class VoicePool
    {
        /// <summary>
        /// Stack of stopped voices waiting for reuse; Get takes from it first.
        /// </summary>
        private Stack<Voice> _available;

        private HashedList<Voice> _active;
        private HashedList<Voice> _inactive;

        public List<Voice> Active => _active.Elements;
        public List<Voice> Inactive => _inactive.Elements;

        public int AvailableCount
        {
            get => _available.Count;
        }

        public VoicePool()
        {
            _available = new Stack<Voice>(32);

            _active = new HashedList<Voice>(32);
            _inactive = new HashedList<Voice>(32);
        }

        public Voice Get()
        {
            if (_available.Count > 0)
            {
                return _available.Pop();
            }

            // When the stack is empty a new Voice is created, so Get does not return null.
            return new Voice();
        }

        public void Put(Voice obj)
        {
            // Removed from both lists, since the caller may not know which one holds the voice.
            _active.Remove(obj);
            _inactive.Remove(obj);
            obj.State = EntityState.Stopped;

            if (MManager.Config.EnableCulling && obj.ParentObject != null)
            {
                obj.ParentObject.activeVoices.Remove(obj);
                obj.ParentObject.inActiveVoices.Remove(obj);
            }
            // Guards against pushing the same voice twice, which would hand it out twice; Contains
            // scans the whole stack.
            if (!_available.Contains(obj))
                _available.Push(obj);
        }


        public void SetPlaying(Voice obj)
        {
            _inactive.Remove(obj);
            _active.Add(obj);
            obj.State = EntityState.Playing;

            // The per-object lists are kept only while culling is on, matching the check in
            // LimitReached.
            if (!MManager.Config.EnableCulling) return;

            if (obj.ParentObject != null)
            {
                obj.ParentObject.inActiveVoices.Remove(obj);
                obj.ParentObject.activeVoices.Add(obj);
            }
        }

        public void SetMute(Voice obj)
        {
            _active.Remove(obj);
            _inactive.Add(obj);
            obj.State = EntityState.Mute;

            if (!MManager.Config.EnableCulling) return;

            if (obj.ParentObject != null)
            {
                obj.ParentObject.inActiveVoices.Add(obj);
                obj.ParentObject.activeVoices.Remove(obj);
            }
        }

        /// <summary>
        /// Limited and Paused voices sit in the same inactive lists as Mute ones; only State tells
        /// them apart.
        /// </summary>
        public void SetLimited(Voice obj)
        {
            SetMute(obj);
            obj.State = EntityState.Limited;
        }

        public void SetPaused(Voice obj)
        {
            SetMute(obj);
            obj.State = EntityState.Paused;
        }
    }
}
