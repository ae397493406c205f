/*
 * Survey answers about which other card games a player has played.
 */
namespace BrisaTec.Ccg
{
    public struct PlayerSurvey
    {
        public bool PlayedHearthstone;
        public bool PlayedMagicTheGathering;
    }
}
