/*
 * Wraps one pooled AudioSource and its low-pass and high-pass filters, and exposes its settings as
 * properties that skip redundant writes. A fade multiplier is applied on top of the caller's
 * volume. Play registers the wrapper as active in the pool and can start a fade-in. Stop either
 * returns the wrapper to the pool at once, after ResetState, or starts a fade-out. The pool's
 * Update calls FadingUpdate on every tick, easing FadeVolume toward its target, and once a
 * fade-out reaches silence it calls Stop to recycle the object.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public class SourceWrapper : MonoBehaviour
    {
        public enum FadeDirection
        {
            None,
            FadingOut,
            FadingIn
        }
        public delegate void ComponentCallback(GameObject go);
        /// <summary>
        /// SourcePool invokes this once, on its template, while building it, so it must be set
        /// before the pool is created.
        /// </summary>
        public static ComponentCallback MChildComponentCallback = null;

        /// <summary>
        /// Filled in Awake with the component's own transform; it hides the inherited property.
        /// </summary>
        public Transform transform;
        public AudioSource Source;
        public AudioLowPassFilter Lpf;
        public AudioHighPassFilter Hpf;
        public MonoBehaviour SpatializationPlugin;

        /// <summary>
        /// Cleared by ResetState together with VoiceUnsubscription.
        /// </summary>
        internal Voice Voice;
        /// <summary>
        /// ResetState invokes this at most once per use and then clears it.
        /// </summary>
        public MManager.Action VoiceUnsubscription;

        /// <summary>
        /// _fadeProgress runs from 0 to 1 over _fadeTime seconds and eases FadeVolume from
        /// _startVolume to _targetVolume.
        /// </summary>
        FadeDirection _fadeState = FadeDirection.None;
        MUtil.EasingCurve _fadeCurve;
        float _fadeProgress = 0f;
        float _fadeTime = 0f;

        /// <summary>
        /// Holds the caller's volume apart from the fade multiplier, so a fade never overwrites it.
        /// </summary>
        float _volumeControl = 1f;

        float _startVolume = 1f;
        float _targetVolume = 1f;

        void Awake()
        {
            transform = base.transform;
            // Starts at full fade volume so that Volume writes made before any fade are not muted.
            FadeVolume = 1f;
        }

        #region Properties

        public bool IsPlaying => Source.isPlaying;

        /// <summary>
        /// value: 0(High) ~ 256 (Low).
        /// </summary>
        public byte Priority { get => (byte)Source.priority; set => Source.priority = value; }

        public AudioClip Clip
        {
            get { return Source.clip; }
            set
            {
                if (Source.clip == value)
                {
                    return;
                }

                // Changing the clip rewinds to the start, while assigning the same clip leaves the
                // position alone.
                Source.clip = value;
                PlaybackPosition = 0f;
            }
        }

        public float FadeVolume { get; private set; }

        public float Volume
        {
            get { return _volumeControl; }
            set
            {
                _volumeControl = value;
                // Output is the product clamped to 0..1, so Volume 0.8 with FadeVolume 0.5 gives
                // 0.4. A Volume above 1 is stored as given, but the output caps at 1.
                Source.volume = Mathf.Clamp01(_volumeControl * FadeVolume);
            }
        }

        public float Pitch
        {
            get { return Source.pitch; }
            set
            {
                if (Source.pitch == value)
                {
                    return;
                }

                Source.pitch = value;
            }
        }

        public bool Loop
        {
            get { return Source.loop; }
            set
            {
                if (Source.loop == value)
                {
                    return;
                }

                Source.loop = value;
            }
        }

        public float SpatialBlend
        {
            get => Source.spatialBlend;
            set
            {
                // The plugin is enabled only for a fully 3D blend of 1 or more and is disabled for
                // anything lower.
                Source.spatialBlend = value;
                if (SpatializationPlugin != null)
                {
                    if (value >= 1f)
                    {
                        SpatializationPlugin.enabled = true;
                    }
                    else
                    {
                        SpatializationPlugin.enabled = false;
                    }
                }
            }
        }

        public AudioMixerGroup MixerGroup
        {
            get => Source.outputAudioMixerGroup;
            set
            {
                if (Source.outputAudioMixerGroup == value)
                {
                    return;
                }
                Source.outputAudioMixerGroup = value;
            }
        }

        public float Pan
        {
            get => Source.panStereo;
            set
            {
                if (Source.panStereo == value)
                {
                    return;
                }
                // Values outside -1..1 are clamped, so 1.5 is written as 1.
                Source.panStereo = Mathf.Clamp(value, -1f, 1f);
            }
        }

        public bool Hrtf
        {
            get => Source.spatialize;
            set
            {
                if (Source.spatialize == value)
                {
                    return;
                }
                // Spatialization and post-effect spatialization always switch together, and the
                // plugin follows them.
                Source.spatialize = value;
                Source.spatializePostEffects = value;
                if (SpatializationPlugin != null)
                {
                    SpatializationPlugin.enabled = value;
                }
            }
        }

        public float Spread
        {
            get => Source.spread;
            set
            {
                if (Source.spread == value)
                {
                    return;
                }
                Source.spread = value;
            }
        }

        public float Doppler
        {
            get => Source.dopplerLevel;
            set
            {
                if (Source.dopplerLevel == value)
                {
                    return;
                }
                Source.dopplerLevel = value;
            }
        }

        public float ReverbZoneMix
        {
            get => Source.reverbZoneMix;
            set
            {
                if (Source.reverbZoneMix == value)
                {
                    return;
                }
                Source.reverbZoneMix = value;
            }
        }

        public bool BypassFx
        {
            get => Source.bypassEffects;
            set
            {
                if (Source.bypassEffects == value)
                {
                    return;
                }
                Source.bypassEffects = value;
            }
        }

        public bool BypassEarFx
        {
            get => Source.bypassListenerEffects;
            set
            {
                if (Source.bypassListenerEffects == value)
                {
                    return;
                }
                Source.bypassListenerEffects = value;
            }
        }

        public bool BypassEarPause
        {
            get => Source.ignoreListenerPause;
            set
            {
                if (Source.ignoreListenerPause == value)
                {
                    return;
                }
                Source.ignoreListenerPause = value;
            }
        }

        public bool BypassEarVolume
        {
            get => Source.ignoreListenerVolume;
            set
            {
                if (Source.ignoreListenerVolume == value)
                {
                    return;
                }
                Source.ignoreListenerVolume = value;
            }
        }

        public float PlaybackPosition
        {
            get => Source.time;

            set
            {
                // Without a clip the position is forced to 0, and the warning appears only in
                // debug mode.
                if (Clip == null)
                {
                    Source.time = 0;
                    if (MConfig.DebugMode)
                    {
                        Debug.LogWarning("MAudioSourceController doesnt have a clip assigned!");
                    }
                    return;
                }
                // Converts seconds to a sample index clamped to the clip's sample count; for
                // example, 2.5 s of a 44100 Hz clip gives sample 110250.
                Source.timeSamples = (int)Mathf.Clamp(value * Clip.frequency, 0, Clip.samples);
            }
        }

        public float LpfFreq
        {
            get
            {
                // A disabled filter reads as 22000 Hz, the same value that disables it in the
                // setter.
                if (!Lpf.enabled) { return 22000f; }
                return Lpf.cutoffFrequency;
            }
            set
            {
                // 22000 Hz or more turns the filter off instead of setting a cutoff. Lower values
                // are kept at 10 Hz or above.
                if (value >= 22000)
                {
                    Lpf.enabled = false;
                    return;
                }
                else
                {
                    Lpf.cutoffFrequency = Mathf.Max(value, 10);
                    Lpf.enabled = true;
                }
            }
        }

        public float LpfQ
        {
            get
            {
                // Reads 1 while the filter is disabled, though the setter writes through even
                // then.
                if (!Lpf.enabled) { return 1f; }
                return Lpf.lowpassResonanceQ;
            }
            set
            {
                Lpf.lowpassResonanceQ = value;
            }
        }

        public float HpfFreq
        {
            get
            {
                // Mirrors LpfFreq: 10 Hz or less turns the filter off, higher values cap at 22000
                // Hz, and a disabled filter reads as 10.
                if (!Hpf.enabled) { return 10f; }
                return Hpf.cutoffFrequency;
            }
            set
            {
                if (value <= 10f)
                {
                    Hpf.enabled = false;
                    return;
                }
                else
                {
                    Hpf.cutoffFrequency = Mathf.Min(value, 22000);
                    Hpf.enabled = true;
                }
            }
        }

        public float HpfQ
        {
            get
            {
                if (!Hpf.enabled) { return 1f; }
                return Hpf.highpassResonanceQ;
            }
            set
            {
                Hpf.highpassResonanceQ = value;
            }
        }

        public bool Reverse
        {
            get => Pitch < 0;
            set
            {
                if (value != Reverse)
                {
                    // Negates pitch, so 1.2 becomes -1.2. A pitch of 0 stays 0 and still reads as
                    // not reversed.
                    Pitch = Pitch * -1f;
                }
            }
        }
        #endregion

        /// <summary>
        /// SourcePool에서 가져오는 정식 Play 함수.
        /// </summary>
        public void Play(float playbackPosition, double scheduleTime = -1, float fadetime = -1, MUtil.EasingCurve fadeCurve = MUtil.EasingCurve.linear)
        {
            // Must come first so that the pool's Update starts ticking this wrapper's fade.
            MManager.Pool.Sources.SetActive(this); /* Pool 상에서 active 설정 */

            if (fadetime > 0)
            {
                // Only a positive fade time starts a fade-in, and it drops the fade volume to 0
                // before playback begins.
                FadeIn(fadetime, fadeCurve);
            }

            PlaybackPosition = playbackPosition;

            // A positive scheduleTime goes to PlayScheduled as an AudioSettings.dspTime value;
            // zero or the default -1 plays at once.
            if (scheduleTime > 0)
            {
                Source.PlayScheduled(scheduleTime);
            }
            else
            {
                Source.Play();
            }
        }

        public float Stop(float fadetime = -1, MUtil.EasingCurve fadeCurve = MUtil.EasingCurve.linear)
        {
            // The position is captured before any reset, because ResetState stops the source.
            float playtime = PlaybackPosition;

            if (fadetime > 0)
            {
                // With a fade, the wrapper stays active and playing. FadingUpdate calls Stop again
                // without a fade when the volume reaches 0, and that call returns it to the pool.
                FadeOut(fadetime, fadeCurve);
                return playtime;
            }

            ResetState();
            // ResetState runs before Put, so a wrapper on the idle stack is already stopped and
            // unlinked from its voice.
            MManager.Pool.Sources.Put(this);

            return playtime;
        }

        public void ResetState()
        {
            Source.Stop();

            ResetFade();

            // Puts the child back at its parent's origin for its next use.
            transform.localPosition = MUtil.VectorZero;

            Lpf.enabled = false;
            Hpf.enabled = false;

            VoiceUnsubscription?.Invoke();
            VoiceUnsubscription = null;

            Voice = null;
        }

        public void ResetFade()
        {
            _fadeState = FadeDirection.None;
            _fadeCurve = MUtil.EasingCurve.linear;
            _fadeProgress = 0;
            _fadeTime = 0;
            FadeVolume = 1f;
            _startVolume = 1f;
            _targetVolume = 1f;
        }

        internal void AddOcclusion(float radius = 2, float affectVol = 0, int detectionSize = 100, int updateRate = 3)
        {
            // The component is registered with the listener only when it is first added. An
            // existing one, as left disabled by RemoveOcclusion, is re-enabled without registering
            // again, and an error is logged.
            MOcclusion occlusion = gameObject.GetComponent<MOcclusion>();

            if (occlusion == null)
            {
                occlusion = gameObject.AddComponent<MOcclusion>();
                MManager.Listener.RegisterOcclusion(occlusion, radius, affectVol, detectionSize, updateRate);
            }
            else
            {
                occlusion.enabled = true;
                Debug.LogError("The Occlusion Component already exists, did you forget to remove it?");
            }
        }

        internal void RemoveOcclusion()
        {
            MOcclusion occlusion = gameObject.GetComponent<MOcclusion>();

            if (occlusion != null)
            {
                // Disables rather than destroys, so a later AddOcclusion finds and re-enables the
                // same component.
                occlusion.enabled = false;
                return;
            }

            Debug.LogError("The Occlusion Component doesn't exist, did you forget to add it?");
        }

        internal void FadeIn(float fadeTime, MUtil.EasingCurve fadeCurve = MUtil.EasingCurve.linear)
        {
            // An infinite fade time is ignored and leaves any current fade running.
            if (float.IsInfinity(fadeTime))
            {
                return;
            }
            _fadeProgress = 0;
            // With a fade time of 0, the first FadingUpdate step is deltaTime/0, which is
            // infinite, so the volume jumps straight to the target.
            _fadeTime = Mathf.Max(0, fadeTime);
            FadeVolume = _startVolume = 0f;
            _targetVolume = 1f;
            _fadeState = FadeDirection.FadingIn;
            _fadeCurve = fadeCurve;
            // Reassigning Volume recomputes Source.volume with the new FadeVolume of 0.
            Volume = Volume; //Update actual volume with Fade Volume
        }

        internal void FadeOut(float fadeTime, MUtil.EasingCurve fadeCurve = MUtil.EasingCurve.linear)
        {
            if (float.IsInfinity(fadeTime))
            {
                return;
            }
            _fadeProgress = 0;
            _fadeTime = Mathf.Max(0, fadeTime);
            // Starts from the current fade volume, so a fade-out that begins halfway through a
            // fade-in starts at that level rather than at 1.
            _startVolume = FadeVolume;
            _targetVolume = 0f;
            _fadeState = FadeDirection.FadingOut;
            _fadeCurve = fadeCurve;
            Volume = Volume; //Update actual volume with Fade Volume
        }

        public void FadingUpdate(float deltaTime)
        {
            switch (_fadeState)
            {
                case FadeDirection.None:
                    break;
                case FadeDirection.FadingIn:
                    if (FadeVolume < _targetVolume)
                    {
                        // Progress grows by the elapsed fraction of the fade; for example, 0.02 s
                        // ticks of a 2 s fade add 0.01 each and reach 1 after 100 ticks.
                        _fadeProgress += deltaTime / _fadeTime;
                        if (_fadeProgress < 1f)
                        {
                            FadeVolume = (float)MUtil.Ease(_fadeCurve, _fadeProgress, _startVolume, _targetVolume);
                        }
                        else
                        {
                            // Progress past 1 snaps to the target. The state returns to None only
                            // on the next tick, when the comparison above fails.
                            FadeVolume = _targetVolume;
                        }
                    }
                    else
                    {
                        FadeVolume = _targetVolume;
                        _fadeProgress = 1;
                        _fadeState = FadeDirection.None;
                    }

                    // Applied on every fade-in tick, including the one that ends the fade.
                    Volume = Volume;
                    break;
                case FadeDirection.FadingOut:
                    if (FadeVolume > _targetVolume)
                    {
                        _fadeProgress += deltaTime / _fadeTime;
                        if (_fadeProgress < 1f)
                        {
                            FadeVolume = (float)MUtil.Ease(_fadeCurve, _fadeProgress, _startVolume, _targetVolume);
                        }
                        else
                        {
                            FadeVolume = _targetVolume;
                        }

                        Volume = Volume;
                    }
                    else
                    {
                        FadeVolume = _targetVolume;
                        _fadeProgress = 1;
                        _fadeState = FadeDirection.None;

                        // Once the volume reaches 0, Stop with no fade resets the wrapper and puts
                        // it back in the pool.
                        Stop();
                    }
                    // Fade out and stop
                    break;
                default:
                    break;
            }
        }
    }
}
