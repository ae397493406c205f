/*
 * Replay playback speeds, and whether a game is live, replayed or spectated.
 */
namespace BrisaTec.Ccg
{
    public enum ReplaySpeed
    {
        Original = 0,
        Short = 1,
        Fast = 2,
    }

    public enum ReplayType
    {
        Live = 0,
        Replay = 1,
        Spectate = 2,
    }
}
