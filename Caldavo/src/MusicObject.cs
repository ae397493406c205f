using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Defines a playlist, which either plays randomly or in sequence. Supports musical scheduling.
    /// </summary>
    [CreateAssetMenu(fileName = "MusicObject", menuName = "Caldavo/MusicObject", order = 1000)]
    public class MusicObject : ScriptableObject
    {
        public MMixerGroup OutputGroup;

        public MAudioProp AudioProp;
        public MRtpcProp RtpcProp;

        public MMusicProp MusicProp;

        public int LoopStart = 0;

        /// <summary>
        /// NonSerialized, so playback position restarts at 0 on each load.
        /// </summary>
        [System.NonSerialized]
        public int NextIndex = 0;

        /// <summary>
        /// Start from beginning when stopped?
        /// </summary>
        public bool ResetWhenStopped = true;

        public List<MPlayableItem> PItems = new List<MPlayableItem>();

        public MusicObject()
        {
            // Ensures a new asset never has null audio or music properties.
            AudioProp = new MAudioProp();
            MusicProp = new MMusicProp();
        }

        public void Play(int index = -1, float fadeTime = 0f)
        {
            // A negative index keeps the current NextIndex.
            if (index >= 0)
            {
                NextIndex = index;
            }

            // Requires a MusicSchedule to have been constructed, because Instance is used
            // unchecked.
            MusicSchedule.Instance.Schedule(this);
        }
    }
}
