using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    /// <summary>
    /// Class containing extensions for AudioClip, MObject and AudioSource.
    /// </summary>
    public static class UnityExtension
    {

        /// <summary>
        /// Stretches an Animation curve in time
        /// </summary>
        /// <param name="input"></param>
        /// <param name="timeScale"></param>
        /// <returns></returns>
        public static AnimationCurve StrechCurve(this AnimationCurve input, float timeScale)
        {
            // Key times are scaled and values kept. Tangents are divided by timeScale.
            // For example, a key at time 2 with scale 0.5 moves to time 1.
            if (input == null)
            {
                return null;
            }
            Keyframe[] keys = new Keyframe[input.keys.Length];
            for (int i = 0; i < input.keys.Length; i++)
            {
                Keyframe frame = input.keys[i];
                Keyframe newKey = new Keyframe(frame.time * timeScale, frame.value);
                newKey.inTangent = frame.inTangent / timeScale;
                newKey.outTangent = frame.outTangent / timeScale;
                keys[i] = newKey;
            }
            AnimationCurve curve = new AnimationCurve(keys);

            return curve;
        }

        /// <summary>
        /// Plays an audio clip, supporting most of the parameters as in the source itself
        /// </summary>
        /// <param name="clip"></param>
        /// <param name="position"></param>
        /// <param name="volume"></param>
        /// <param name="pitch"></param>
        /// <param name="loop"></param>
        /// <param name="spatialBlend"></param>
        /// <returns></returns>
        public static MHandle Play(this AudioClip clip, Vector3 position, float volume = 1f,
            float pitch = 1f, bool loop = false, float spatialBlend = 1f, AudioMixerGroup mixerGroup = null, Instance parentInstance = null)
        {
            // Returns null for a null clip, an uninitialized manager, or an empty instance pool.
            if (clip == null)
            {
                return null;
            }

            if (MManager.Instance == null)
            {
                Debug.LogError("Caldavo is not initialized properly. Call MSetup.Initialize() to fix.");
                return null;
            }

            // When no parent instance is given, one is taken from the pool. The voice is attached
            // and the position set before Play.
            if (parentInstance == null)
            {
                parentInstance = MManager.Pool.Instances.Get();
            }

            if (parentInstance == null)
            {
                return null;
            }

            // Play defaults spatialBlend to 1 (3D), while Trigger on its own defaults to 0 (2D).
            var v = clip.Trigger(volume, pitch, loop, spatialBlend, mixerGroup);
            parentInstance.AddVoice(v);
            parentInstance.Position = position;
            return parentInstance.Play();
        }

        /// <summary>
        /// Plays an audio clip, suppoting most of the parameters as the source itself.
        /// </summary>
        /// <param name="clip"></param>
        /// <param name="volume"></param>
        /// <param name="pitch"></param>
        /// <param name="loop"></param>
        /// <param name="spatialBlend"></param>
        /// <returns></returns>
        public static Voice Trigger(this AudioClip clip, float volume = 1f,
            float pitch = 1f, bool loop = false, float spatialBlend = 0f, AudioMixerGroup mixerGroup = null)
        {
            if (clip == null)
            {
                return null;
            }

            // Unlike Play, nothing checks MManager.Instance before using the pool.
            var voice = MManager.Pool.Voices.Get();
            voice.SetSourceProperty(new SourceData(clip, volume, pitch, loop, spatialBlend, mixerGroup, null, false, false));
            return voice;
        }

        public static void InitializeForCaldavo(this AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.playOnAwake = false;
            // A custom rolloff with a single key at value 1 is flat, so the AudioSource applies no
            // distance attenuation of its own.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(new Keyframe(1, 1f)));
            source.velocityUpdateMode = AudioVelocityUpdateMode.Dynamic;
        }

        public static void SetSource(this AudioSource target, AudioClip clip,
            float volume = 1f, float pitch = 1f, bool loop = false, float spatialBlend = 1f, AudioMixerGroup mixerGroup = null,
            float pan = 0f, bool hrtf = false, bool bypassFx = false, bool bypassEarFx = false,
            bool bypassEarPause = false, bool bypassEarVolume = false)
        {
            if (target == null)
            {
                return;
            }

            // Every property is assigned, so settings from earlier use are overwritten even when
            // defaults are passed.
            target.clip = clip;
            target.volume = volume;
            target.pitch = pitch;
            target.loop = loop;
            target.outputAudioMixerGroup = mixerGroup;
            target.panStereo = pan;
            target.spatialBlend = spatialBlend;
            target.bypassEffects = bypassFx;
            target.bypassListenerEffects = bypassEarFx;
            target.spatialize = hrtf;
            target.ignoreListenerPause = bypassEarPause;
            target.ignoreListenerVolume = bypassEarVolume;
        }
    }
}
