/*
 * Builds a free-for-all brawl in which a player faces one random mob whose level is shifted from
 * the player's by a modifier. It also gets brawl rewards and reward previews from the base mode's
 * standard helpers. BuildGameSetup returns null when player initialization fails or no mob is
 * found.
 */
using BrisaTec.Util;

namespace BrisaTec
{
	namespace Ccg
	{
		public class Brawl : BaseGameMode
		{
			public static GameSetup BuildGameSetup(
				IRng rng,
				GameSettings gameSettings,
				PlayerSetup player,
				int levelModifier,
				string locale)
			{
				player.MatchType = MatchType.Brawl;
				
				if(!initializePlayer(gameSettings, player)) { return null; }
				player.TurnTime = 0;

				int level = player.Level;
				// A negative modifier first caps the base at 15, so level 20 with -3 gives min(20,
				// 15) - 3 = 12, clamped to 1..max level. A zero modifier keeps the player's own
				// level.
				if(levelModifier < 0)
				{
					level = XMath.Clamp((XMath.Min(player.Level, 15) + levelModifier), 1, WorldDatabase.Instance.MaxPlayerLevel);
				}
				else if(levelModifier > 0)
				{
					level = XMath.Clamp((player.Level + levelModifier), 1, WorldDatabase.Instance.MaxPlayerLevel);
				}

				var mob = getRandomMob(rng, player, 1, level, locale);
				if(!XDebug.Verify(mob != null)) { return null; }
				mob.MatchType = MatchType.Brawl;
				mob.TurnTime = 0;

				// The player is added before the mob.
				var setup = new GameSetup(DBID.Generate(DBID.Class.Game), 0ul, MatchType.Brawl, GameMode.FreeForAll)
				{ players = { player, mob } };
				return setup;
			}

			public static Rewards GetRewards(
				IRng rng,
				GameSetup gameSetup,
				IServerSettings serverSettings,
				IPlayerData playerData,
				GameResult gameResult)
			{
				return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Brawl", 1f, true, true, true, true, false, true, true);
			}
			
			public static void GetRewardsPreview(
				IServerSettings serverSettings,
				IPlayerData playerData,
				out int Coin,
				out bool BonusCoin,
				out int Xp,
				out int EmblemChance,
				out int SingleCardReward)
			{
				GetStandardRewardsPreview(serverSettings, playerData, 1f, false, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
			}
		}
	}
}
