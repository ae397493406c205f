/*
 * Builds the setup for a two-player practice match. Player1 is initialized with no turn timer.
 * Player2 becomes a default-type AI controlled by player1, reusing player1's portrait and level.
 * Rewards are null and every preview value is zero, so practice grants nothing.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class Practice : BaseGameMode
	{
		public static GameSetup BuildGameSetup(IRng rng, GameSettings gameSettings, PlayerSetup player1, PlayerSetup player2, string locale)
		{
			// A missing player or deck, or initializePlayer failing for either player, yields null
			// instead of a setup.
			if (!XDebug.Verify(player1 != null && player2 != null && player1.deck != null && player2.deck != null))
			{
				return null;
			}

			//player1
			player1.MatchType = MatchType.Practice;
			if (!initializePlayer(gameSettings, player1))
			{
				return null;
			}
			player1.TurnTime = 0;

			//player2
			player2.id = DBID.Generate(DBID.Class.Player, 1);
			// Portrait and level are copied before initializePlayer runs, so the opponent is set
			// up with player1's values.
			player2.portrait = player1.portrait;
			player2.Level = player1.Level;
			player2.MatchType = MatchType.Practice;

			if (!initializePlayer(gameSettings, player2))
			{
				return null;
			}
			player2.TurnTime = 0;
			player2.controller = player1.id;
			player2.isAi = true;
			player2.AIData = new AIData();

			player2.AIData.aiType = AIType.Default;
			player2.AIData.Initialize();

			// The game gets a newly generated Game-class id; both players are added in order,
			// player1 first.
			GameSetup data = new GameSetup(DBID.Generate(DBID.Class.Game), 0, MatchType.Practice, 
				GameMode.FreeForAll);
			data.players.Add(player1);
			data.players.Add(player2);

			return data;
		}

		public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData,
			GameResult gameResult)
		{

			return null; 
		}

		public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, out Int32 Coin, out bool BonusCoin, out Int32 Xp, out Int32 EmblemChance, out Int32 SingleCardReward)
		{
			Coin = 0;
			BonusCoin = false;
			Xp = 0;
			EmblemChance = 0;
			SingleCardReward = 0;
		}
	}
}
