/*
 * Casual versus game mode: both methods delegate to the standard reward helpers it inherits from
 * BaseGameMode, passing 1.0f and, for actual rewards, the "Casual" string with a fixed set of
 * flags.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Versus : BaseGameMode
	{
		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
		{
			return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Casual", 1.0f, true, true, true, true, false, true, true);
		}

		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
		{
			GetStandardRewardsPreview(serverSettings, playerData, 1.0f, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
		}
	}

}
