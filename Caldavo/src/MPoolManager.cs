/*
 * Holds the source, instance and voice pools and drives them each frame. Update refreshes
 * instances first and then voices, and does nothing when instance updates are disabled in the
 * config. Active instances are checked for position, limits and playing voices and are virtualized
 * when a check fails, while inactive ones are retried and returned to playing when voices and
 * limits allow. Voices are then advanced by the frame's delta time and either written to their
 * source or virtualized. The loops run backwards, so removals during a walk, such as an instance's
 * Stop or Virtualize taking it out of the list, skip nothing.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace Caldavo
{
    public class MPoolManager
    {
        public SourcePool Sources;
        public InstancePool Instances;
        public VoicePool Voices;
        public MPoolManager()
        {
            // The source pool is sized from MaxVoiceCount, so MManager.Config must be set before
            // this constructor runs.
            Sources = new SourcePool(MManager.Config.MaxVoiceCount);
            Instances = new InstancePool();
            Voices = new VoicePool();
        }

        /// <summary>
        /// After Quit the pool fields are null, and sources are the only pool given a shutdown
        /// call.
        /// </summary>
        internal void Quit()
        {
            // only relevant for source pool
            Sources.Quit();
            Sources = null;
            Instances = null;
            Voices = null;
        }

        /// <summary>
        /// Stops active and inactive instances, then active and inactive voices, with a zero fade.
        /// Anything in excluded is skipped, with voices matched by their parent instance. Follow
        /// actions are bypassed, so stopping starts no new sound. Paused instances are not in the
        /// instance lists walked here. Voices with no parent instance are stopped unless excluded
        /// contains null.
        /// </summary>
        public void StopAll(List<Instance> excluded = null)
        {
            List<Instance> instances = Instances.Active;
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                if (excluded == null || !excluded.Contains(instances[i]))
                {
                    // A fade time of 0 would already skip follow actions in Stop, and the bypass
                    // flag is passed as well.
                    instances[i].Stop(0, true);
                }
            }

            instances = Instances.Inactive;
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                if (excluded == null || !excluded.Contains(instances[i]))
                {
                    instances[i].Stop(0, true);
                }
            }
            
            List<Voice> voices = Voices.Active;
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                if (excluded == null || !excluded.Contains(voices[i].ParentInstance))
                {
                    voices[i].Stop(0);
                }
            }

            voices = Voices.Inactive;
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                if (excluded == null || !excluded.Contains(voices[i].ParentInstance))
                {
                    voices[i].Stop(0);
                }
            }
        }

        public void Update()
        {
            if (!MManager.Config.EnableInstanceUpdates)
            {
                return;
            }
            UpdateInstances();
            UpdateVoices();
        }

        /// <summary>
        /// In the active pass, a non-Playing entry is skipped with a warning, an empty instance is
        /// stopped, a lost position stops it, a failed limit check limits it and no playing voice
        /// mutes it. CanBeActive runs before UpdateVoices, so a limited instance's voices are not
        /// updated that frame. In the inactive pass, UpdateVoices runs first, and CanBeActive,
        /// which may stop or virtualize another instance, runs only when a voice is playing.
        /// </summary>
        private void UpdateInstances()
        {
            List<Instance> instances = Instances.Active;
            if (instances == null)
            {
                Debug.LogError("instance getting failed!");
                return;
            }
            
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                Instance inst = instances[i];

                if (inst.State != EntityState.Playing)
                {
                    Debug.LogWarning("should not be in active list");
                    continue;
                }

                if (inst.Voices.Count == 0)
                {
                    inst.Stop();
                    return;
                }

                if (!inst.UpdatePosition())
                {
                    inst.Stop();
                    continue;
                }

                if (!inst.CanBeActive())
                {
                    inst.Virtualize(false);
                    continue;
                }

                if (!inst.UpdateVoices())
                {
                    inst.Virtualize(true);
                    continue;
                }
            }

            float deltaTime = MTimer.DeltaTime;
            instances = Instances.Inactive;
            if (instances == null)
            {
                Debug.LogError("instance getting failed!");
                return;
            }
            
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                Instance inst = instances[i];

                if (inst.State != EntityState.Limited && inst.State != EntityState.Mute)
                {
                    Debug.LogWarning("Instance should not be in inactive list - " + inst.State);
                    continue;
                }

                if (!inst.UpdatePosition())
                {
                    inst.Stop();
                    continue;
                }

                // A parked instance may become playable once a limit frees up, and PlayInternal
                // moves it back to the active list.
                if(inst.UpdateVoices() && inst.CanBeActive())
                {
                    // in case this is not playing because of HasReachedInstanceLimit
                    inst.PlayInternal();
    			}
                else if(inst.Voices.Count == 0)
                {
                    inst.Stop();
                }
            }
        }

        /// <summary>
        /// Active voices are advanced first, and a voice whose playback has ended is stopped. The
        /// checks then run in order: a voice of a limited instance is limited, a non-Playing voice
        /// is virtualized by its own state, a failed value update mutes it, and a reached limit or
        /// a missing source limits it. Only a voice passing each check has its values written to
        /// its source.
        /// </summary>
        private void UpdateVoices()
        {
            List<Voice> voices = Voices.Active;
            float deltaTime = MTimer.DeltaTime;
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice voice = voices[i];
                // if the playback position is in stopped state after update, it needs to be stopped to refresh the instance
                if (!voice.AdvancePlaybackPosition(deltaTime))
                {
                    voice.Stop();
                    continue;
                }

                if (voice.ParentInstance != null && voice.ParentInstance.State == EntityState.Limited)
                {
                    voice.Virtualize(false);
                    continue;
                }
                
                if (voice.State != EntityState.Playing)
                {
                    voice.Virtualize(voice.State == EntityState.Mute);
                    continue;
                }

                if (!voice.UpdateValues())
                {
                    voice.Virtualize(true);
                    continue;
                }

                if (voice.LimitReached() || !voice.EnsureSource())
                {
                    voice.Virtualize(false);
                    continue;
                }

                voice.SetSourceValues();
            }

            // Paused and Stopped voices are left alone. Mute and Limited voices keep advancing
            // their playback position while silent. When their values update and the parent
            // instance is not limited, a muted voice is replayed without a limit check and a
            // limited one only when LimitReached is false. A Playing voice found here is played
            // again.
            voices = Voices.Inactive;
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice voice = voices[i];
                switch (voice.State)
                {
                    case EntityState.Paused: continue;
                    case EntityState.Mute:
                        if (!voice.AdvancePlaybackPosition(deltaTime))
                        {
                            voice.Stop();
                            continue;
                        }
                        else if (voice.UpdateValues() && voice.ParentInstance.State != EntityState.Limited)
                        {
                            if (voice.State == EntityState.Mute || !voice.LimitReached())
                            {
                                voice.Play();
                            }
                        }
                    continue;
                    case EntityState.Limited:
                        if (!voice.AdvancePlaybackPosition(deltaTime))
                        {
                            voice.Stop();
                            continue;
                        }
                        else if (voice.UpdateValues() && voice.ParentInstance.State != EntityState.Limited)
                        {
                            if (voice.State == EntityState.Mute || !voice.LimitReached())
                            {
                                voice.Play();
                            }
                        }
                    continue;
                    case EntityState.Stopped: continue;
                    case EntityState.Playing: voice.Play(); continue;
                }
            }
        }
    }
    /// <summary>
    /// A settings bundle copied by value. Its two ways of getting defaults differ: the string
    /// conversion sets Doppler to 1, while the constructor sets Doppler to 0 and Priority to 128.
    /// </summary>
    public struct SourceData
    {
        public AudioClip Clip;

        public bool Loop;

        public byte Priority;

        public float SpatialBlend;

        public bool Hrtf;

        public float Pan;

        public float PanDepth;

        public float Spread;

        public float Doppler;

        public MAttenuation.Rolloff Rolloff;

        public AnimationCurve RolloffCurve;

        public double MinDistance;

        public double MaxDistance;

        public float LpfFreq;

        public float LpfQ;

        public float HpfFreq;

        public float HpfQ;

        public bool Occlusion;

        public float OcclusionRadius;

        public float AffectVolume;

        public int DetectionSize;

        public int UpdateRate;

        public float ReverbZoneMix;

        public AudioMixerGroup MixerGroup;

        public MMixerGroup Group;

        public float FadeInTime;

        public float FadeOutTime;

        public MUtil.EasingCurve FadeInCurve;

        public MUtil.EasingCurve FadeOutCurve;

        public bool BypassFx;

        public bool BypassEarFx;

        public bool BypassEarPause;

        public bool BypassEarVolume;

        public float PlayOffsetTime;

        public float PlayOffsetRange;

        public float TriggerVolume;

        public float TriggerPitch;

        public bool Reverse;

        /// <summary>
        /// Any string converts to the same default settings, because the string's value is not
        /// read.
        /// </summary>
        public static implicit operator SourceData( string value )
        {
            return new SourceData()
            {
                TriggerVolume       = 1f,
                TriggerPitch        = 1f,
                Clip                = null,
                Loop                = false,
                Reverse             = false,
                SpatialBlend        = 1f,
                Hrtf                = false,
                Pan                 = 0f,
                PanDepth            = 1f,
                Spread              = 0f,
                Doppler             = 1f,
                Rolloff             = MAttenuation.Rolloff.Linear,
                RolloffCurve        = null,
                MinDistance         = 1d,
                MaxDistance         = 50d,
                LpfFreq             = 22000f,
                LpfQ                = 1f,
                HpfFreq             = 10f,
                HpfQ                = 1f,
                Occlusion           = false,
                OcclusionRadius     = 2f,
                AffectVolume        = 0f,
                DetectionSize       = 100,
                UpdateRate          = 3,
                ReverbZoneMix       = 1f,
                MixerGroup          = null,
                FadeInTime          = 0f,
                FadeOutTime         = 0f,
                FadeInCurve         = MUtil.EasingCurve.linear,
                FadeOutCurve        = MUtil.EasingCurve.linear,
                BypassFx            = false,
                BypassEarFx         = false,
                BypassEarPause      = false,
                BypassEarVolume     = false,
                PlayOffsetTime      = 0f,
                PlayOffsetRange     = 0f
            };
        }

        /// <summary>
        /// A struct constructor has to assign every field, hence the full list. Only the clip,
        /// volume, pitch, loop, spatial blend, both mixer groups, reverse and occlusion come from
        /// arguments. Writing new SourceData() with no arguments does not run this constructor and
        /// gives all-zero fields, so at least one argument is needed to get these defaults.
        /// </summary>
        public SourceData(
            AudioClip clip = null,
            float volume = 1,
            float pitch = 1,
            bool loop = false,
            float spatialBlend = 1f,
            AudioMixerGroup group = null,
            MMixerGroup mMixerGroup = null,
            bool reverse = false,
            bool occlusion = false)
        {
            TriggerVolume       = volume;
            TriggerPitch        = pitch;
            Clip                = clip;
            Loop                = loop;
            Reverse             = reverse;
            Priority            = 128;
            SpatialBlend        = spatialBlend;
            Hrtf                = false;
            Pan                 = 0f;
            PanDepth            = 1f;
            Spread              = 0f;
            Doppler             = 0f;
            Rolloff             = MAttenuation.Rolloff.Linear;
            RolloffCurve        = null;
            MinDistance         = 1d;
            MaxDistance         = 50d;
            LpfFreq             = 22000f;
            LpfQ                = 1f;
            HpfFreq             = 10f;
            HpfQ                = 1f;
            Occlusion           = occlusion;
            OcclusionRadius     = 2f;
            AffectVolume        = 0f;
            DetectionSize       = 100;
            UpdateRate          = 3;
            ReverbZoneMix       = 1f;
            MixerGroup          = group;
            Group               = mMixerGroup;
            FadeInTime          = 0f;
            FadeOutTime         = 0f;
            FadeInCurve         = MUtil.EasingCurve.linear;
            FadeOutCurve        = MUtil.EasingCurve.linear;
            BypassFx            = false;
            BypassEarFx         = false;
            BypassEarPause      = false;
            BypassEarVolume     = false;
            PlayOffsetTime      = 0f;
            PlayOffsetRange     = 0f;
        }
    }
}
