// Stand-in for the Unity engine (module Audio): AudioSource as a device that plays in simulated time (EngineLoop.Step drives it).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }

    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        double m_Pos, m_Start = -1, m_End = -1;
        bool m_Playing, m_Paused;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get => m_Clip; set { if (m_Clip == value) return; if (m_Playing) Stop(); m_Clip = value; m_Pos = 0; } }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        float m_Volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float panStereo { get => m_Pan; set => m_Pan = Mathf.Clamp(value, -1f, 1f); }
        float m_Pan;
        public float spatialBlend { get => m_Blend; set => m_Blend = Mathf.Clamp01(value); }
        float m_Blend;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// The stored curve is never read in this stub, so custom rolloff, blend, reverb or spread
        /// curves change no output.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[type] = curve;

        public bool isPlaying => m_Playing && !m_Paused;
        public float time
        {
            get => m_Clip == null ? 0f : (float)(m_Pos / m_Clip.frequency);
            set => m_Pos = m_Clip == null ? 0 : Math.Max(0, Math.Min(value * (double)m_Clip.frequency, m_Clip.samples));
        }
        public int timeSamples { get => (int)m_Pos; set => m_Pos = m_Clip == null ? 0 : Math.Max(0, Math.Min(value, m_Clip.samples)); }

        public void Play() { if (m_Playing) m_Pos = 0; m_Playing = true; m_Paused = false; m_Start = m_End = -1; }
        public void PlayScheduled(double time) { if (m_Playing) m_Pos = 0; m_Playing = true; m_Paused = false; m_Start = time; m_End = -1; }
        public void Stop() { m_Playing = m_Paused = false; m_Pos = 0; m_Start = m_End = -1; }

        internal override void EngineOnEnable() { if (playOnAwake && m_Clip != null) Play(); }
        internal override void EngineOnDisable() => Stop();
        internal override void EngineCloned(Object source) { Stop(); }

        internal void Advance(double from, double to)
        {
            if (!m_Playing || m_Paused || m_Clip == null || !isActiveAndEnabled || (AudioListener.pause && !ignoreListenerPause)) return;
            if (m_Start > from) { if (m_Start >= to) return; from = m_Start; }
            bool ending = m_End >= 0 && m_End <= to;
            if (ending) to = Math.Max(from, m_End);
            Filter(gameObject, AudioSettings.BufferIndex(to) - AudioSettings.BufferIndex(from), m_Clip, m_Pos);
            if (!m_Playing) return;
            m_Pos += (to - from) * m_Clip.frequency * pitch;
            if (m_Pos >= m_Clip.samples || m_Pos < 0)
            {
                if (!loop || m_Clip.samples == 0) { Stop(); return; }
                m_Pos = ((m_Pos % m_Clip.samples) + m_Clip.samples) % m_Clip.samples;
            }
            if (ending) Stop();
        }

        static readonly Dictionary<Type, MethodInfo> s_FilterMethods = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// The buffers are filled straight from the clip and OnAudioFilterRead is called
        /// synchronously from EngineLoop.Step, whereas Unity calls it on the audio thread.
        /// </summary>
        internal static void Filter(GameObject go, long buffers, AudioClip clip, double pos)
        {
            if (buffers <= 0) return;
            AudioSettings.GetDSPBufferSize(out int frames, out _);
            int ch = AudioSettings.Channels;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                Type t = mb.GetType();
                if (!s_FilterMethods.TryGetValue(t, out MethodInfo m)) s_FilterMethods[t] = m = EngineLoop.FindMethod(t, "OnAudioFilterRead", 2);
                if (m == null || !mb.isActiveAndEnabled) continue;
                for (long b = 0; b < buffers; b++)
                {
                    var data = new float[frames * ch];
                    if (clip != null && clip.m_Data.Length > 0)
                        for (int i = 0; i < frames; i++) for (int c = 0; c < ch; c++) data[i * ch + c] = clip.m_Data[((long)pos + b * frames + i) * clip.channels % clip.m_Data.Length + c % clip.channels];
                    try { m.Invoke(mb, new object[] { data, ch }); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
    }
}
