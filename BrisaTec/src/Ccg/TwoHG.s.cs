/*
 * Computes rewards for the 2v2 mode by delegating to BaseGameMode's standard reward routines.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class TwoHG : BaseGameMode
    {
        public static Rewards GetRewards(BrisaTec.Util.IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            // Both the rewards and the preview use TwoHGRewardsMultiplier from the server's game
            // settings, so changing it moves actual and previewed payouts together; the "2v2"
            // label and the boolean switches are passed through unchanged.
            return BaseGameMode.GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "2v2", serverSettings.GameSettings.TwoHGRewardsMultiplier, true, true, true, true, false, true, true);
        }

        public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
        {
            BaseGameMode.GetStandardRewardsPreview(serverSettings, playerData, serverSettings.GameSettings.TwoHGRewardsMultiplier, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
        }
    }

}
