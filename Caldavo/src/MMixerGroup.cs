using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Caldavo
{
    /// <summary>
    /// A bus whose volume factor multiplies down through its output groups, with mute and an
    /// optional voice limit.
    /// </summary>
    [System.Serializable]
    [CreateAssetMenu(fileName = "MMixerGroup", menuName = "Caldavo/MMixerGroup", order = 11)]
    public class MMixerGroup : MObject
    {
        public AudioMixerGroup UnityBus;

        /// <summary>
        /// Runtime state is NonSerialized, so it is never written to the asset.
        /// </summary>
        [System.NonSerialized]
        private List<MMixerGroup> _childGroups = new List<MMixerGroup>();
        [System.NonSerialized]
        private HashedList<Voice> _voices = new HashedList<Voice>();

        [System.NonSerialized]
        private bool hasBeenAdded = false;

        [System.NonSerialized]
        private float _runtimeVolume = 1f;
        [System.NonSerialized]
        private float _parentVolume = 1f;
        [System.NonSerialized]
        private float _volumeFactor = 1f;

        private bool _mute = false;
        /// <summary>
        /// Keeps values that were saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("_volume")]
        public float EditorVolumeDb = 0;

        public MAgeEdgeItem PoolCulling;

        [SerializeField]
        private int _maxVoices = 0;

        public bool Mute
        {
            get
            {
                // Muted if either the global mixer or this group is muted (&& binds tighter than
                // ||). MMixer.Mute recomputes the factor of every group.
                return MManager.Mixer != null && MManager.Mixer.Mute || _mute;
            }
            set
            {
                if (_mute == value)
                {
                    return;
                }

                _mute = value;
                UpdateVolume();
            }
        }

        public float RuntimeVolume
        {
            get
            {
                return _runtimeVolume;
            }
            set
            {
                if (_runtimeVolume == value)
                {
                    return;
                }

                // Clamping to 0..1 means runtime volume can only attenuate.
                _runtimeVolume = Mathf.Clamp(value, 0, 1);
                UpdateVolume();
            }
        }

        public float ParentVolume
        {
            get
            {
                return _parentVolume;
            }
            internal set
            {
                if (_parentVolume == value)
                {
                    return;
                }

                // Set by the output group's UpdateVolume through AddChildGroup and the child loop.
                _parentVolume = Mathf.Clamp(value, 0, 1f);
                UpdateVolume();
            }
        }

        public float VolumeFactor
        {
            get
            {
                return _volumeFactor;
            }
        }

        [System.NonSerialized]
        private int _voiceCount;

        /// <summary>
        /// Max allowed voices for this group. Default value is zero.
        /// </summary>
        public int MaxVoices
        {
            get
            {
                return _maxVoices;
            }
            set
            {
                // Negative values are treated as 0, which HasReachedVoiceLimit treats as no limit.
                if (value < 0)
                {
                    value = 0;
                }

                if (_maxVoices == value)
                {
                    return;
                }

                _maxVoices = value;
                UpdateLimit();
            }
        }

        /// <summary>
        /// Number of playing voices on this group. Equals zero in editor mode.
        /// </summary>
        public int VoiceCount
        {
            get
            {
                return _voiceCount;
            }
        }

        /// <summary>
        /// Called internally by Caldavo. Do not use.
        /// </summary>
        public void UpdateLimit()
        {
            // Refreshes the count, including all child groups.
            _voiceCount = GetVoiceCount();
        }

        /// <summary>
        /// Called internally by Caldavo. Do not use.
        /// </summary>
        public void UpdateVolume()
        {
            if (OutputGroup != null)
            {
                // Reads the parent's factor directly, so the value is current even when the
                // ParentVolume setter would skip an unchanged value.
                _parentVolume = OutputGroup.VolumeFactor;
            }

            if (Mute)
            {
                _volumeFactor = 0f;
            }
            else
            {
                // For example, runtime 0.5, parent 1 and -6 dB (about 0.5) give about 0.25.
                // Anything below the culling threshold becomes silent.
                _volumeFactor = _runtimeVolume * _parentVolume * MUtil.DecibelToLinear(EditorVolumeDb);
                if (VolumeFactor < MManager.Config.CullingVolumeLinear)
                {
                    _volumeFactor = 0f;
                }
            }

            // Each child's setter recomputes only when its value changes, so propagation stops at
            // children whose input is unchanged.
            for (int i = _childGroups.Count - 1; i >= 0; i--)
            {
                _childGroups[i].ParentVolume = VolumeFactor;
            }
        }

        internal void Subscribe()
        {
            // Runs once per group: it registers with the mixer (after its output group), joins the
            // output's child list, then computes volume and limit.
            if (!hasBeenAdded)
            {
                MManager.Mixer.AddGroup(this);
                hasBeenAdded = true;

                if (OutputGroup != null)
                {
                    OutputGroup.AddChildGroup(this);
                }

                UpdateVolume();
                UpdateLimit();
            }
        }

        /// <summary>
        /// Adds a voice, which must play through this group.
        /// </summary>
        /// <param name="voice"></param>
        public void AddVoice(Voice voice)
        {
            if (voice == null || _voices.Contains(voice))
            {
                return;
            }

            // Groups subscribe lazily, so a group joins the mixer only when its first voice
            // arrives.
            _voices.Add(voice);
            Subscribe();
        }

        /// <summary>
        /// Removes a voice from this group
        /// </summary>
        /// <param name="voice"></param>
        public void RemoveVoice(Voice voice)
        {
            if (voice != null && _voices.Contains(voice))
            {
                _voices.Remove(voice);
            }
        }

        /// <summary>
        /// Stops the oldest voice in this group. Returns true if a voice was stopped.
        /// </summary>
        public bool StopOldestVoice()
        {
            float ts = MTimer.Timestamp;
            Voice toBeStopped = null;
            Voice toBeStoppedLower = null;

            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                Voice v = _voices[i];

                // Non-looping voices are preferred. A looping voice is picked only if no
                // non-looping voice exists, and the oldest by TimeStamp wins in each class.
                if (v.Loop)
                {
                    if (toBeStopped == null)
                    {
                        if (toBeStoppedLower == null)
                        {
                            toBeStoppedLower = v;
                        }
                        else
                        {
                            if (v.TimeStamp < toBeStoppedLower.TimeStamp)
                            {
                                toBeStoppedLower = v;
                            }
                        }
                    }
                }
                else
                {
                    if (toBeStopped == null)
                    {
                        toBeStopped = v;
                        if (toBeStoppedLower != null)
                        {
                            // Once a non-looping voice is found, any looping candidate is dropped.
                            toBeStoppedLower = null;
                        }
                    }
                    else
                    {
                        if (v.TimeStamp < toBeStopped.TimeStamp)
                        {
                            toBeStopped = v;
                        }
                    }
                }
            }

            if (toBeStopped != null)
            {
                toBeStopped.Stop();
                return true;
            }
            else if (toBeStoppedLower != null)
            {
                toBeStoppedLower.Stop();
                return true;
            }

            return false;
        }

        public bool HasReachedVoiceLimit(Voice context)
        {
            // Zero means unlimited.
            if (MaxVoices <= 0)
            {
                return false;
            }

            int available = MaxVoices - _voices.Count;

            // A context voice already in _voices keeps its slot when the group is exactly
            // full. With a maximum of 4 and 4 active voices, this returns false if context is
            // among them and true otherwise.
            if (available > 0 || (context != null && _voices.Contains(context) && available >= 0))
            {
                return false;
            }

            return true;
        }

        public Voice GetLimitingVoice(Voice context)
        {
            float ts = MTimer.Timestamp;
            Voice limiting = context;
            // A negative TimeStamp counts as now.
            float limTs = limiting.TimeStamp >= 0 ? limiting.TimeStamp : ts;

            //find playing voice, which should be stopped
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                Voice candidate = _voices[i];
                float candidateTs = candidate.TimeStamp >= 0 ? candidate.TimeStamp : ts;

                // Oldest picks the smallest timestamp and Newest the largest. Starting from
                // context means context is returned when no candidate beats it.
                switch (PoolCulling)
                {
                    case MAgeEdgeItem.Oldest:
                        if (candidateTs < limTs)
                        {
                            limiting = candidate;
                            limTs = candidateTs;
                        }
                        break;

                    case MAgeEdgeItem.Newest:
                        if (candidateTs > limTs)
                        {
                            limiting = candidate;
                            limTs = candidateTs;
                        }
                        break;
                }
            }

            return limiting;
        }


        /// <summary>
        /// Adds a child group, which also should have its volume applied.
        /// </summary>
        public void AddChildGroup(MMixerGroup group)
        {
            if (!_childGroups.Contains(group))
            {
                _childGroups.Add(group);
            }
            // The child takes this group's current factor immediately, even if it was already
            // listed.
            group.ParentVolume = VolumeFactor;
        }

        /// <summary>
        /// Removes an optional bus group assigned to a child-group
        /// </summary>
        /// <param name="group"></param>
        public void RemoveChildGroup(MMixerGroup group)
        {
            if (_childGroups.Contains(group))
            {
                _childGroups.Remove(group);
            }
        }

        /// <summary>
        /// Returns the optional Unity AudioMixerGroup associated with this group. If no specific group has been set, the bus of the parent will be returned instead. If no parent exists, null will be returned.
        /// </summary>
        /// <returns></returns>
        public AudioMixerGroup GetGroup()
        {
            // Walks up the output chain until a group with a UnityBus is found.
            if (UnityBus != null)
            {
                return UnityBus;
            }

            if (OutputGroup != null)
            {
                return OutputGroup.GetGroup();
            }

            return null;
        }

        /// <summary>
        /// Returns the number of playing voices on this group, or all child-groups.
        /// </summary>
        public int GetVoiceCount()
        {
            int count = _voices.Count;

            for (int i = 0; i < _childGroups.Count; i++)
            {
                count += _childGroups[i].GetVoiceCount();
            }
            // Caches the total for VoiceCount.
            _voiceCount = count;

            return count;
        }
    }
}
