namespace Caldavo
{
    public enum EntityState { Stopped, Playing, Paused, Mute, Limited }
    public enum VoiceOffset { None, Fl, Fr, Rl, Rr }
    public enum MPlayableType { NONE, AudioClip, MObject }
    public enum MSpatialMode { spatial, channel, flat }
    public enum MPlayMode { Random, Sequence, Weighted, Blending }
    public enum MAgeEdgeItem { Oldest, Newest }
    /// <summary>
    /// Sources at Realtime priority or above are never stolen.
    /// </summary>
    public enum SourcePriority : byte { Realtime = 0 }
}
