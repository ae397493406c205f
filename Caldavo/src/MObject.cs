/*
 * A ScriptableObject base for audio assets. It stores the start delay, a random extra delay, a
 * probability and an output mixer group. It also keeps runtime sets of active and inactive
 * instances and voices that are not serialized. ReturnsInstance decides, by recursing through
 * nested items, whether playing the object yields an instance. The Delay coroutine starts an
 * instance once its scheduled time has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    [Serializable]
    public class MObject: ScriptableObject ,ISerializationCallbackReceiver
    {
        public float PlaybackDelay  ;
        public float RandomDelay    ;

        [SerializeField]
        public MMixerGroup OutputGroup = null;

        /// <summary>
        /// A new random offset is drawn on every read. With PlaybackDelay 0.5 and RandomDelay 0.2,
        /// each read falls between 0.5 and 0.7.
        /// </summary>
        internal float           _delayTime     { get{ return PlaybackDelay + UnityEngine.Random.Range(0f,RandomDelay); } }

        public virtual bool      ReturnsInstance
        {
            get{

                // An MSound always yields an instance, whatever it contains.
                if(this is MSound) return true;
                // play instances for MSounds anyway

                if(this is MPlayable)
                {
                    var p = this as MPlayable;
                    // An MPlayable yields an instance if any item is an AudioClip or is a nested
                    // MObject that yields one. The check recurses as deep as the nesting goes.
                    for (var i = 0; i < p.PItems.Count; i++)
                    {
                        if (  p.PItems[i].Content is AudioClip 
                            ||(p.PItems[i].Content is MObject mobject && mobject.ReturnsInstance)
                            ) return true;
                    }
                }
                return false;
            }
        }

        public float Probability = 100f;

        /// <summary>
        /// These runtime collections are marked NonSerialized, so they are not written into the
        /// asset.
        /// </summary>
        [NonSerialized]
        internal HashedList<Instance>         activeInstances = new HashedList<Instance>();
        [NonSerialized]
        internal HashSet<Instance>            inActiveInstances = new HashSet<Instance>();
        
        [NonSerialized]
        internal HashedList<Voice>            activeVoices   = new HashedList<Voice>();
        [NonSerialized]
        internal HashSet<Voice>               inActiveVoices = new HashSet<Voice>();

        public virtual void OnBeforeSerialize()
        {

        }

        public virtual void OnAfterDeserialize()
        {
        }

        internal IEnumerator Delay(float time, Instance inst)
        {
              var now   = MTimer.Timestamp;
              // The handle's TimeStamp becomes the scheduled start time, not the time of this
              // call.
              var stamp = inst.TimeStamp = now + time;
              yield return MYielders.Get(time);
              // MTimer only moves in the manager's LateUpdate, so the rest is waited frame by frame.
              while (stamp >= MTimer.Timestamp) yield return MYielders.EndOfFrame;
              // The pending delay is cleared before PlayInternal restarts playback.
              inst.Delay = 0;
              inst.PlayInternal(-1, -1);
        }
    }
}
