/*
 * Represents one playback of a clip, holding every setting copied from a SourceData through
 * SetSourceProperty. Play computes the effective volume, pitch and filters in UpdateValues, then
 * acquires a pooled SourceWrapper and pushes those values into it. When limits, culling or a
 * shortage of sources stop it from sounding, the voice is virtualized: it has no source, and
 * AdvancePlaybackPosition moves its position forward on its own. Each state change is reported to
 * MManager.Pool.Voices. Stop hands the voice back to that pool and Reset wipes it, ready for
 * reuse.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    public class Voice
    {
        public EntityState State { get; internal set; }
        public float TimeStamp = -1f;
        /// <summary>
        /// Passed to the source pool when a source is requested, and restored to 128 by Reset.
        /// </summary>
        public byte Priority = 128;

        public Instance ParentInstance;
        public MPlayable ParentObject;
        /// <summary>
        /// Raw position; the Position property adds the listener-relative quad offset when Offset
        /// is not None.
        /// </summary>
        Vector3 _position;
        public VoiceOffset Offset;
        public SourceWrapper Source;

        public delegate void VoiceUnsubscription(Voice input);
        /// <summary>
        /// Called once, as the final step of Reset, so the owning instance learns the voice is
        /// gone.
        /// </summary>
        public VoiceUnsubscription InstanceUnsubscription;

        public AudioClip Clip;

        public bool Loop;

        public float SpatialBlend;

        bool _hrtf;
        float _pan;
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
        /// RTPC multipliers and cutoffs; SetSourceProperty sets them to neutral values (1, 1,
        /// 22000, 10).
        /// </summary>
        public float RtpcVolume;
        public float RtpcPitch;
        public float RtpcLpf;
        public float RtpcHpf;

        /// <summary>
        /// Results of UpdateValues, which SetSourceValues copies onto the source.
        /// </summary>
        public float CachedVolume;
        public float CachedPitch;
        public float CachedLpf;
        public float CachedHpf;

        /// <summary>
        /// -1 means no distance override, in which case CalculateDistanceVolume measures from the
        /// listener to _position.
        /// </summary>
        public double Distance;
        public float DistanceVolume;

        float _playbackPosition;

        /// <summary>
        /// Looping voices report -1; otherwise, with a 4 s clip at position 1.5, the result is 2.5.
        /// </summary>
        public float TimeRemaining => Loop ? -1f : Clip.length - PlaybackPosition;

        public bool IsLeadinVoice { get; internal set; }

        internal Voice()
        {
            // Reset runs with no Group, source or parent yet, clearing everything to defaults
            // before the voice is first used.
            Reset();
            State = EntityState.Stopped;
        }

        internal Vector3 Position
        {
            get
            {
                // Offset voices follow the listener: their position is the listener position plus
                // one of four quad offsets scaled by OffsetFactor, and _position is ignored.
                switch (Offset)
                {
                    case VoiceOffset.None: return _position;
                    case VoiceOffset.Fl: return MListener.Position + MQuadAmbience.offsets[0] * MQuadAmbience.OffsetFactor;
                    case VoiceOffset.Fr: return MListener.Position + MQuadAmbience.offsets[1] * MQuadAmbience.OffsetFactor;
                    case VoiceOffset.Rl: return MListener.Position + MQuadAmbience.offsets[2] * MQuadAmbience.OffsetFactor;
                    case VoiceOffset.Rr: return MListener.Position + MQuadAmbience.offsets[3] * MQuadAmbience.OffsetFactor;
                    default: return _position;
                }
            }
            set
            {
                _position = value;
                if (Source != null)
                {
                    // The computed Position is pushed, not the raw value, so offset voices still
                    // land at their quad point.
                    Source.transform.localPosition = Position;
                }
            }
        }

        internal bool Hrtf
        {
            get
            {
                return _hrtf;
            }
            set
            {
                _hrtf = value;
                if (Source != null)
                {
                    Source.Hrtf = value;
                }
            }
        }

        public float Pan
        {
            get
            {
                return _pan;
            }
            set
            {
                _pan = value;
            }
        }

        public float PlaybackPosition
        {
            get
            {
                return _playbackPosition;
            }
            set
            {
                // Keeps the stored position inside the clip: with a 4 s clip, 9 becomes 1 when
                // looping and 4 when not.
                if (Clip != null)
                {
                    if (Loop)
                    {
                        value %= Clip.length;
                    }
                    else
                    {
                        value = Mathf.Min(value, Clip.length);
                    }
                }
                _playbackPosition = value;
                if (Source != null)
                {
                    Source.PlaybackPosition = _playbackPosition;
                }
            }
        }

        /// <summary>
        /// The defaults match the neutral values SetSourceProperty assigns, so omitted arguments
        /// leave pitch and filters unchanged.
        /// </summary>
        internal void SetRealTimeParameters(float volume, float pitch = 1f, float lpf = 22000f, float hpf = 10f)
        {
            RtpcVolume = volume;
            RtpcPitch = pitch;
            RtpcLpf = lpf;
            RtpcHpf = hpf;
        }

        /// <summary>
        /// Copies every setting from data and resets the RTPC, cached and distance values to
        /// neutral. This must run before Play, because Play reads nothing from SourceData.
        /// </summary>
        public void SetSourceProperty(SourceData data)
        {
            Priority = data.Priority;
            TriggerVolume = data.TriggerVolume;
            TriggerPitch = data.TriggerPitch;
            Clip = data.Clip;
            Loop = data.Loop;
            Reverse = data.Reverse;
            SpatialBlend = data.SpatialBlend;
            Hrtf = data.Hrtf;
            Pan = data.Pan;
            PanDepth = data.PanDepth;
            Spread = data.Spread;
            Doppler = data.Doppler;
            Rolloff = data.Rolloff;
            RolloffCurve = data.RolloffCurve;
            MinDistance = data.MinDistance;
            MaxDistance = data.MaxDistance;
            LpfFreq = data.LpfFreq;
            LpfQ = data.LpfQ;
            HpfFreq = data.HpfFreq;
            HpfQ = data.HpfQ;
            Occlusion = data.Occlusion;
            OcclusionRadius = data.OcclusionRadius;
            AffectVolume = data.AffectVolume;
            DetectionSize = data.DetectionSize;
            UpdateRate = data.UpdateRate;
            ReverbZoneMix = data.ReverbZoneMix;
            Group = data.Group;
            MixerGroup = data.MixerGroup;
            FadeInTime = data.FadeInTime;
            FadeOutTime = data.FadeOutTime;
            FadeInCurve = data.FadeInCurve;
            FadeOutCurve = data.FadeOutCurve;
            BypassFx = data.BypassFx;
            BypassEarFx = data.BypassEarFx;
            BypassEarPause = data.BypassEarPause;
            BypassEarVolume = data.BypassEarVolume;
            PlayOffsetTime = data.PlayOffsetTime;
            PlayOffsetRange = data.PlayOffsetRange;
            // The start offset is drawn at random from PlayOffsetTime up to PlayOffsetTime +
            // PlayOffsetRange.
            _playbackPosition = UnityEngine.Random.Range(PlayOffsetTime, PlayOffsetTime + PlayOffsetRange);
            RtpcVolume = 1f;
            RtpcPitch = 1f;
            RtpcLpf = 22000f;
            RtpcHpf = 10f;
            DistanceVolume = 1f;
            CachedVolume = 1f;
            CachedPitch = 1f;
            CachedLpf = 22000f;
            CachedHpf = 10f;
            Distance = -1d;
            // Starts at the play offset drawn above, wrapped or capped to the clip.
            PlaybackPosition = _playbackPosition;
        }

        /// <summary>
        /// Needs a non-null Source, so it is called only from Play after EnsureSource has
        /// succeeded.
        /// </summary>
        void SetSourceProperties()
        {
            Source.ResetFade();
            Source.Priority = Priority;
            Source.Clip = Clip;
            Source.Loop = Loop;
            Source.SpatialBlend = SpatialBlend;
            Source.MixerGroup = MixerGroup;
            Source.Hrtf = Hrtf;
            Source.Spread = Spread;
            Source.Doppler = Doppler;
            Source.ReverbZoneMix = ReverbZoneMix;
            Source.LpfQ = LpfQ;
            Source.HpfQ = HpfQ;
            Source.BypassFx = BypassFx;
            Source.BypassEarFx = BypassEarFx;
            Source.BypassEarPause = BypassEarPause;
            Source.BypassEarVolume = BypassEarVolume;
            Source.PlaybackPosition = PlaybackPosition;
            SetSourceValues();
        }

        /// <summary>
        /// A voice that loses to a limit becomes Limited. One that is culled by volume or pitch, or
        /// finds no free source, becomes Mute. Either way it is virtualized and no source is
        /// started.
        /// </summary>
        public virtual void Play(float fadeTime = -1, double scheduledTime = -1)
        {
            if (LimitReached())
            {
                Virtualize(false);
                return;
            }
            // UpdateValues runs first so that a culled voice never takes a source from the pool.
            if (!UpdateValues() || !EnsureSource())
            {
                Virtualize(true);
                return;
            }
            if (Clip == null)
            {
                Debug.LogWarning("no clip assigned");
            }
            else if (PlaybackPosition >= Clip.length)
            {
                if (MConfig.DebugMode)
                {
                    Debug.LogWarning(ParentObject.name + " seeked to " + PlaybackPosition + " past it's clip length" + Clip.length);
                }
                // A non-looping voice sought past its end returns here without playing and without
                // changing state.
                if (!Loop)
                {
                    Debug.LogError(ParentObject + " check if we shgould stop this here and now");
                    return;
                }
                // A looping voice wraps instead: with a 4 s clip, position 9 plays from 1.
                PlaybackPosition %= Clip.length;
            }
            SetSourceProperties();
            if (Occlusion)
            {
                Source.AddOcclusion(OcclusionRadius, AffectVolume, DetectionSize, UpdateRate);
            }
            // The larger of the argument and FadeInTime is used, so the default -1 falls back to
            // FadeInTime.
            Source.Play(PlaybackPosition, scheduledTime, Mathf.Max(fadeTime, FadeInTime), FadeInCurve);
            // Registered as playing only after the source has started; every earlier return skips
            // this.
            MManager.Pool.Voices.SetPlaying(this);
        }

        public void Virtualize(bool mute)
        {
            // The source is released at once, without a fade, before deciding whether the voice
            // stops or survives.
            RemoveChild(0f);
            // Without advanced properties, looping voices survive virtualization and non-looping
            // ones stop.
            if (ParentObject == null || ParentObject.AdvancedProp == null)
            {
                if (!Loop)
                {
                    Stop();
                    return;
                }
            }
            else
            {
                switch (ParentObject.AdvancedProp.VirtualizationBehaviour)
                {
                    case MUtil.VirtualizationBehaviour.StopIfNotLooping:
                        if (!Loop)
                        {
                            Stop();
                            return;
                        }
                        break;
                    case MUtil.VirtualizationBehaviour.Stop:
                        Stop();
                        return;
                    case MUtil.VirtualizationBehaviour.Virtualize:
                        break;
                    default:
                        // Unknown behaviour values are logged and treated as Stop.
                        Debug.LogError("Caldavo - " + ParentObject + " has un-supported VirtualizationBehaviour: " + ParentObject.AdvancedProp.VirtualizationBehaviour);
                        Stop();
                        return;
                }
            }
            // Mute marks voices dropped by culling or a lack of sources; Limited marks voices
            // dropped by a voice limit.
            if (mute)
            {
                MManager.Pool.Voices.SetMute(this);
            }
            else
            {
                MManager.Pool.Voices.SetLimited(this);
            }
        }

        public void Pause(float fadeTime = -1f)
        {
            // A negative fadeTime means the voice's FadeOutTime is used when stopping the source.
            RemoveChild(fadeTime);
            MManager.Pool.Voices.SetPaused(this);
        }

        public void Stop(float fadeTime = -1f)
        {
            RemoveChild(fadeTime);
            MManager.Pool.Voices.Put(this);
            // Reset comes after Put, so the pool reads ParentObject to clean the per-object lists
            // before it is cleared.
            Reset();
        }

        void Reset()
        {
            _position = MUtil.VectorZero;
            Offset = VoiceOffset.None;
            RemoveChild(0f);
            TimeStamp = -1f;
            Priority = 128;
            ParentObject = null;
            // The callback is taken out and the field cleared up front, so the voice keeps no
            // reference to its old instance.
            VoiceUnsubscription unsubscription = InstanceUnsubscription;
            InstanceUnsubscription = null;
            IsLeadinVoice = false;
            if (Group != null)
            {
                Group.RemoveVoice(this);
            }
            // The voice is detached from its mixer group and from the RTPC manager before its
            // settings are wiped.
            MRtpcManager.Instance.RemoveVoice(this);
            SetSourceProperty(default);
            ParentInstance = null;
            Position = MUtil.VectorZero;
            // Called last: the instance may stop and start a follow action, which can take this
            // voice from the pool again.
            if (unsubscription != null)
            {
                unsubscription(this);
            }
        }

        /// <summary>
        /// Returns false when the voice would be inaudible, or its pitch falls below the culling
        /// limit, and Play then virtualizes it instead of taking a source.
        /// </summary>
        public bool UpdateValues()
        {

            float objectGroupFactor = Group != null ? Group.VolumeFactor : 1f;

            float listenerVolume = BypassEarVolume ? 1f : MListener.Volume;

            // Example: trigger 0.8 × RTPC 0.5 × group 1 × listener 1 gives 0.4, which is then
            // scaled by distance.
            float finalVolume = TriggerVolume * RtpcVolume * objectGroupFactor * listenerVolume;
            // At or below the culling threshold, the distance calculation is skipped and the
            // cached volume is zero.
            if (finalVolume <= MManager.Config.CullingVolumeLinear)
            {
                CachedVolume = 0f;
            }
            else
            {
                CalculateDistanceVolume();
                CachedVolume = Mathf.Clamp01(finalVolume * DistanceVolume);
            }
            // Pitch is limited to 0.125..4 before reversal, so reversed voices end up in
            // -4..-0.125.
            CachedPitch = Mathf.Clamp(TriggerPitch * RtpcPitch, 0.125f, 4f);
            if (Reverse && CachedPitch > 0)
            {
                CachedPitch *= -1;
            }
            // The lower low-pass and the higher high-pass cutoff win, so an RTPC can only narrow
            // the band set on the voice.
            CachedLpf = RtpcLpf < LpfFreq ? RtpcLpf : LpfFreq;
            CachedHpf = RtpcHpf > HpfFreq ? RtpcHpf : HpfFreq;

            return CachedVolume >= MManager.Config.CullingVolumeLinear && Mathf.Abs(CachedPitch) >= MManager.Config.CullingPitch;
        }

        /// <summary>
        /// Maps distance to a 0..1 gain in DistanceVolume using the rolloff mode.
        /// </summary>
        void CalculateDistanceVolume()
        {
            // Voices with spatial blend at or below 0.01 and no distance override are treated as
            // 2D, with full volume.
            if (SpatialBlend <= 0.01f && Distance == -1d)
            {
                DistanceVolume = 1f;
                return;
            }
            double dist = -1d;
            if (Distance != -1d)
            {
                dist = Distance;
                if (MManager.Config.DistanceOverrideManipulation)
                {
                    // Only override distances are scaled by the listener's DistanceFactor, and
                    // only when the config enables it.
                    dist *= MListener.DistanceFactor;
                }
            }
            else
            {
                dist = MListener.GetDistance(_position);
            }
            // distance01 places dist between MinDistance and MaxDistance; each rolloff mode turns
            // it into a gain.
            float distance01 = MMath.InverseLerp(dist, MinDistance, MaxDistance);
            switch (Rolloff)
            {
                case MAttenuation.Rolloff.Linear:
                    DistanceVolume = Mathf.Clamp01((float)MUtil.Ease(MUtil.EasingCurve.linear, distance01, 1d, 0d));
                    break;
                case MAttenuation.Rolloff.Logarithmic:
                    DistanceVolume = Mathf.Clamp01((float)MUtil.Ease(MUtil.EasingCurve.easeOutSine, distance01, 1d, 0d));
                    break;
                case MAttenuation.Rolloff.Custom:
                    if (RolloffCurve != null)
                    {
                        DistanceVolume = Mathf.Clamp01(RolloffCurve.Evaluate(distance01));
                        break;
                    }
                    else
                    {
                        // A Custom rolloff without a curve, like an unknown mode, silences the
                        // voice.
                        DistanceVolume = 0f;
                        break;
                    }
                default:
                    DistanceVolume = 0f;
                    break;
            }
        }

        /// <summary>
        /// Returns false when the voice has finished. With a source, it copies the source's
        /// position and reports whether the source is still playing. Without one, it advances the
        /// position by advancement seconds on its own.
        /// </summary>
        public bool AdvancePlaybackPosition(float advancement = 0f)
        {

            if (Source != null)
            {
                if (!Source.IsPlaying) return false;
                _playbackPosition = Source.PlaybackPosition;
            }
            else
            {
                _playbackPosition += advancement;


                if (Clip == null)
                {
                    if (Source != null && Source.Clip != null) Clip = Source.Clip;
                    else return false;
                }

                // Virtual looping voices wrap around. Non-looping ones count as finished once
                // inside the fade-out window: with a 10 s clip and a 2 s fade, position 8.5
                // returns false.
                if (Loop)
                {
                    PlaybackPosition %= Clip.length;
                }
                else if (PlaybackPosition > Clip.length - Mathf.Max(FadeOutTime, 0f))
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Needs a non-null Source; called after UpdateValues so the cached values are current.
        /// </summary>
        public void SetSourceValues()
        {
            Source.Volume = CachedVolume;
            Source.Pitch = CachedPitch;
            Source.LpfFreq = CachedLpf;
            Source.HpfFreq = CachedHpf;
            Source.Reverse = Reverse;
            // The instance's RTPC pan, if it has one, is added to the voice's own pan.
            Source.Pan = Pan + (MRtpcManager.GetInstanceParameters(ParentInstance)?.Pan ?? 0f);
        }

        /// <summary>
        /// Returns true when this voice should give way to a limit. When another voice is chosen to
        /// give way, that voice is virtualized or stopped here, and this one may play.
        /// </summary>
        public bool LimitReached()
        {
            // With culling off, no advanced properties, or behaviour None, voices are never
            // limited.
            if (!MManager.Config.EnableCulling ||
                ParentObject == null ||
                ParentObject.AdvancedProp == null ||
                ParentObject.AdvancedProp.VoiceLimitBehaviour == MUtil.VoiceLimitBehaviour.None)
            {
                return false;
            }
            Voice limiter;
            // The mixer group's limit is checked before the object's own limit.
            if (Group != null && Group.HasReachedVoiceLimit(this))
            {
                limiter = Group.GetLimitingVoice(this);
                // When this voice is itself the one chosen to give way, it is the one limited.
                if (limiter == this)
                {
                    return true;
                }
                switch (ParentObject.AdvancedProp.VoiceLimitBehaviour)
                {
                    case MUtil.VoiceLimitBehaviour.VirtualizeNew:
                    case MUtil.VoiceLimitBehaviour.VirtualizeOldest:
                        limiter.Virtualize(false);
                        return false;
                    case MUtil.VoiceLimitBehaviour.IgnoreNew:
                    case MUtil.VoiceLimitBehaviour.StopOldest:
                        limiter.Stop();
                        return false;
                }
            }
            // When the group did not limit, the object's own voice limit is applied in the same
            // way.
            if (ParentObject == null || !ParentObject.HasReachedVoiceLimit(this))
            {
                return false;
            }
            limiter = ParentObject.GetLimitingVoice(this);
            if (limiter == this)
            {
                return true;
            }
            switch (ParentObject.AdvancedProp.VoiceLimitBehaviour)
            {
                case MUtil.VoiceLimitBehaviour.VirtualizeNew:
                case MUtil.VoiceLimitBehaviour.VirtualizeOldest:
                    limiter.Virtualize(false);
                    return false;
                case MUtil.VoiceLimitBehaviour.IgnoreNew:
                case MUtil.VoiceLimitBehaviour.StopOldest:
                    limiter.Stop();
                    return false;
                case MUtil.VoiceLimitBehaviour.None:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false when the source pool has nothing to give at this priority.
        /// </summary>
        public bool EnsureSource()
        {
            if (Source != null)
            {
                return true;
            }
            Source = MManager.Pool.Sources.Get(Priority);
            if (Source == null)
            {
                return false;
            }
            // The raw _position is used here, not the offset-aware Position.
            Source.transform.localPosition = _position;
            Source.Voice = this;

            // Gives the source a way to detach this voice; it is removed again in RemoveChild.
            Source.VoiceUnsubscription = RemoveChild;
            return true;
        }

        void RemoveChild()
        {
            RemoveChild(-1f);
        }

        /// <summary>
        /// Detaches and stops the source. A negative fadeOutTime falls back to FadeOutTime.
        /// </summary>
        void RemoveChild(float fadeOutTime)
        {
            if (Source != null)
            {
                // Cleared before Source.Stop so the source cannot call back into this voice while
                // stopping.
                Source.VoiceUnsubscription = null;
                // The position returned by Stop is kept, so a virtualized voice carries on from
                // where the source left off.
                _playbackPosition = Source.Stop(fadeOutTime >= 0f ? fadeOutTime : FadeOutTime, FadeOutCurve);
                if (Occlusion)
                {
                    Source.RemoveOcclusion();
                }
                Source = null;
            }
        }
    }
}
