/*
 * Holds a finished game's result: its id, match type, turn count and one GameResultPlayer per
 * participant with deck, RP, level, outcome flags and rewards. Players are appended through Add
 * and looked up by account id. GameResultPlayer also maps its match type and opponent kind onto a
 * CompactGameMode.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	// Array of result data for each game player, saved to database on game end.
	public class GameResult
	{
		public DBID GameId;
		public MatchType MatchType;
		public int Turns;
		public List<GameResultPlayer> Players;

		private GameResult() {}
		public GameResult(DBID gameId, MatchType matchType, int turns)
		{
			GameId = gameId;
			MatchType = matchType;
			Turns = turns;
		}

		public void Add(GameResultPlayer playerResult)
		{
			// Null entries are rejected, and the list is created on the first add.
			if (XDebug.Verify(playerResult != null))
			{
				if (Players == null)
					Players = new List<GameResultPlayer>();
				Players.Add(playerResult);
			}
		}

		public bool IsWinner(DBID accountId)
		{
			GameResultPlayer result = GetPlayerResult(accountId);
			return result != null && result.IsWinner;
		}

		public GameResultPlayer GetPlayerResult(DBID accountId)
		{
			// Expects Add to have been called at least once; returns null when no player has the
			// account id, which IsWinner reads as false.
			return Players.Find(p => p.AccountId == accountId);
		}
	}

	// Data for earned progress
	public class GameResultPlayer
	{
		public DBID AccountId;
		[OmitIfDefault] public PlayerSetupFlags Flags;
		public string Name;
		public GUID Portrait;
		public GUID MobGuid;
		public DBID DeckId;
		public int RP;
		public int Level;
		public MatchType MatchType;
		public bool IsWinner;
		public bool IsLoser;
		public bool HadHumanOpponent;
		public Rewards Rewards;

		public CompactGameMode CompactGameMode
		{
			get
			{
				// Brawl and Trials always map to CAi, while Versus and Ranked depend on
				// HadHumanOpponent, so Ranked with a human gives RHu; any other match type gives
				// Nil.
				switch (MatchType)
				{
					case MatchType.Brawl: return CompactGameMode.CAi;
					case MatchType.Trials: return CompactGameMode.CAi;
					case MatchType.Versus:
						return HadHumanOpponent ? CompactGameMode.CHu : CompactGameMode.CAi;
					case MatchType.Ranked:
						return HadHumanOpponent ? CompactGameMode.RHu : CompactGameMode.RAi;
					default: return CompactGameMode.Nil;
				}
			}
		}
		private GameResultPlayer() {}
		public GameResultPlayer(DBID accountId, PlayerSetupFlags flags, MatchType matchType, String name, GUID portrait, GUID mobGuid, DBID deckId, int rp, int level,
			bool isWinner, bool isLoser, bool hadHumanOpponent, Rewards rewards)
		{
			AccountId = accountId;
			Flags = flags;
			MatchType = matchType;
			Name = name;
			Portrait = portrait;
			DeckId = deckId;
			MobGuid = mobGuid;
			RP = rp;
			Level = level;
			IsWinner = isWinner;
			IsLoser = isLoser;
			HadHumanOpponent = hadHumanOpponent;
			Rewards = rewards;
		}
	}

}
