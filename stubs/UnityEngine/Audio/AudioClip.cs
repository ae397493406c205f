// Stand-in for the Unity engine (module Audio): AudioClip holding its samples in memory, written from the project's callers.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] m_Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            var c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[(long)lengthSamples * channels] };
            c.m_Name = name;
            return c;
        }
    }
}
