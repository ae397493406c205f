/// <summary>
/// Playlist positions of a MusicObject: the intro is its first item, the loop starts at the second.
/// </summary>
public static class MusicIndex
{
    public const int Intro = 0;
    public const int Loop = 1;
}
