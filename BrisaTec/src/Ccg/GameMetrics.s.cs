/*
 * Collects per-game timing and action counts for live games and reports them when the game ends.
 * BeginGame starts a record, BeginTurn and EndTurn stamp each turn's start and end, and
 * PerformAction counts actions in the current turn. EndGame then logs totals, sends a gameOver
 * analytics event and logs per-player turn statistics. All calls share the gameData record, and
 * every later call returns early when it is null. Turns are kept in a list whose index equals the
 * turn number.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine.Analytics;

namespace BrisaTec.Ccg
{
	public class GameMetrics
	{
		class PlayerData
		{
			public string name;
			public int index;
		}

		class TurnData
		{
			public int turn;
			public uint curPlayer;
			public int actions;
			public DateTime beginTime;
			public DateTime endTime;
		}

		class GameData
		{
			public DBID dbid;
			public DateTime beginTime;
			public DateTime endTime;
			public List<PlayerData> players = new List<PlayerData>();
			public List<TurnData> turns = new List<TurnData>();
		}

		GameData gameData = new GameData();
		public void BeginGame(SGame game)
		{
			// Only live games fill gameData; other games clear it.
			if (!GameRecorder.IsLive)
			{
				gameData = null;
				return;
			}
			
			gameData = new GameData();

			gameData.dbid = game.GameId;
			gameData.beginTime = DateTime.UtcNow;
			for (int i = 0; i < game.players.Count; ++i)
			{
				PlayerData data = new PlayerData();
				data.name = game.players[i].Name;
				data.index = i;
				gameData.players.Add(data);
			}
		}

		public void EndGame(SGame sgame, int winnerIndex)
		{
			// The last turn is closed first, before the null check, because EndTurn makes that
			// check itself.
			EndTurn(sgame, true);

			if (gameData == null)
			{
				return;
			}

			gameData.endTime = DateTime.UtcNow;
			TimeSpan totalGameTime = gameData.endTime - gameData.beginTime;

			XDebug.Log("Game [{0}] ended.  Turns: {1}  Elapsed time: {2:c}", gameData.dbid, gameData.turns.Count, totalGameTime);

			Dictionary<string, object> eventData = new Dictionary<string, object>()
			{ { "winner", winnerIndex }, { "turns", gameData.turns.Count }, { "time", $"{totalGameTime:c}" } };

			for (int i = 0; i < gameData.players.Count; ++i)
			{
				eventData.Add($"player{i}", gameData.players[i].name);
			}
			
			XDebug.Log("Analytics: {0}", Analytics.CustomEvent("gameOver", eventData));

			for (int iplayer = 0; iplayer < gameData.players.Count; ++iplayer)
			{
				int playerTurns = 0;
				int actions = 0;
				int maxActions = 0;
				TimeSpan totalTurnTime = TimeSpan.Zero;
				TimeSpan maxTurnTime = TimeSpan.Zero;
				foreach (TurnData turn in gameData.turns)
				{
					// curPlayer has one bit per player index, set by BeginTurn, so a turn in which
					// two players act counts for both of them.
					if (((turn.curPlayer >> iplayer) & 0x01) != 0)
					{
						++playerTurns;
						TimeSpan turnTime = turn.endTime - turn.beginTime;
						// Only positive durations feed the total and the maximum, but the turn
						// still counts in playerTurns.
						if (turnTime > TimeSpan.Zero)
						{
							totalTurnTime += turnTime;
							if (turnTime > maxTurnTime)
							{
								maxTurnTime = turnTime;
							}
						}

						actions += turn.actions;
						if (turn.actions > maxActions)
						{
							maxActions = turn.actions;
						}
					}
				}
				// Total ticks divided by the player's turn count, or zero with no turns; turns of
				// 30s and 90s give a mean of 60s.
				TimeSpan meanTurnTime = new TimeSpan(playerTurns > 0 ? totalTurnTime.Ticks / playerTurns : 0);
				float meanTurnMoves = playerTurns > 0 ? (actions / (float)playerTurns) : 0.0f;
				XDebug.Log("  Player: [{1}] {0}  Turns: {2}  Mean Turn Time: {3:c}  Max Turn Time: {4:c}  Mean Moves: {5}  Max Moves: {6}",
					iplayer, gameData.players[iplayer].name, playerTurns, meanTurnTime, maxTurnTime, meanTurnMoves, maxActions);
			}
		}

		/// <summary>
		/// Appends empty TurnData entries numbered from the current count through turn, so
		/// turns[turn] exists afterwards; with 2 entries and turn 4 it adds turns 2, 3 and 4.
		/// </summary>
		private void turnFixup(int turn)
		{
			if (turn >= gameData.turns.Count)
			{
				for (int iTurn = gameData.turns.Count; iTurn <= turn; ++iTurn)
				{
					TurnData turnData = new TurnData();
					turnData.turn = iTurn;
					gameData.turns.Add(turnData);
				}
			}
		}

		public void BeginTurn(SGame game, bool resume)
		{
			if (gameData == null)
			{
				return;
			}
			
			turnFixup(game.turn);

			TurnData turn = gameData.turns[game.turn];
			turn.beginTime = DateTime.UtcNow;
			turn.curPlayer = 0;
			for (int i = 0; i < game.players.Count; ++i)
			{
				if (game.IsPlayersTurn(i))
				{
					turn.curPlayer |= (1u << i);
				}
			}
		}

		public void PerformAction(SGame game, SPlayer player, GameAction action)
		{
			if (gameData == null)
			{
				return;
			}

			turnFixup(game.turn);
			gameData.turns[game.turn].actions++;
		}

		public void EndTurn(SGame game, bool endOfGame = false)
		{
			if (gameData == null)
			{
				return;
			}

			// The turn that just ended is the one before game.turn, so nothing is stamped while
			// game.turn is 0.
			if (game.turn < 1)
			{
				return;
			}

			turnFixup(game.turn - 1);
			gameData.turns[game.turn - 1].endTime = DateTime.UtcNow;
		}
	}
}
