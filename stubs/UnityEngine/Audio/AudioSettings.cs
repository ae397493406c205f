// Stand-in for the Unity engine (module Audio): AudioSettings, an audio device whose clock EngineLoop.Step advances.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Raw = 0, Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize, sampleRate, numRealVoices, numVirtualVoices;
    }

    public static class AudioSettings
    {
        static readonly AudioConfiguration s_Default = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        static AudioConfiguration s_Config = s_Default;
        static double s_Dsp;
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        public static double dspTime => s_Dsp;
        public static int outputSampleRate => s_Config.sampleRate;
        /// <summary>
        /// Always reports stereo in this stub, while Unity reports what the output device supports.
        /// </summary>
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioConfiguration GetConfiguration() => s_Config;
        public static bool Reset(AudioConfiguration config)
        {
            if (config.sampleRate <= 0 || config.dspBufferSize <= 0) return false;
            s_Config = config;
            foreach (AudioSource s in EngineLoop.s_Objects.ToArray().OfType<AudioSource>()) s.Stop();
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = s_Config.dspBufferSize; numBuffers = 4; }

        internal static int Channels => s_Config.speakerMode == AudioSpeakerMode.Mono ? 1 : s_Config.speakerMode == AudioSpeakerMode.Quad ? 4 : s_Config.speakerMode == AudioSpeakerMode.Surround ? 5
            : s_Config.speakerMode == AudioSpeakerMode.Mode5point1 ? 6 : s_Config.speakerMode == AudioSpeakerMode.Mode7point1 ? 8 : 2;
        internal static long BufferIndex(double t) => (long)Math.Floor(t * s_Config.sampleRate / s_Config.dspBufferSize + 1e-9);

        internal static void Advance(float dt)
        {
            double from = s_Dsp;
            s_Dsp += dt;
            foreach (AudioSource s in EngineLoop.s_Objects.ToArray().OfType<AudioSource>()) if (!s.m_Destroyed) s.Advance(from, s_Dsp);
            // Listener filters get silent buffers here, because the clip argument is null, whereas
            // Unity passes them the mixed output of the playing sources.
            foreach (AudioListener l in EngineLoop.s_Objects.ToArray().OfType<AudioListener>())
                if (!l.m_Destroyed && l.isActiveAndEnabled) AudioSource.Filter(l.gameObject, BufferIndex(s_Dsp) - BufferIndex(from), null, 0);
        }
        internal static void ResetClock() { s_Dsp = 0; s_Config = s_Default; OnAudioConfigurationChanged = null; AudioListener.volume = 1f; AudioListener.pause = false; }
    }
}
