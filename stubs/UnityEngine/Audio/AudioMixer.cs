// Stand-in for the Unity engine (module Audio): AudioMixer and its groups.

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }

    public class AudioMixerGroup : Object { }
}
