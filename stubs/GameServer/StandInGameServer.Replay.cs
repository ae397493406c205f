// Stand-in for the game's server: finished games kept for watching (Replay_FeCl, the GameRecord that
// GameRecord.Validate replays with its checksums), single-player games suspended and continued (the
// in-progress flags, mission and saved game on PlayerData, ResumeGameMessage_FeCl), and Reset Games
// (ResetSaveStateMessage), which clears the same state as the client's clearInProgressGames.
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using MatchType = BrisaTec.Ccg.MatchType;

namespace GameServer
{
    public partial class StandInGameServer
    {
        readonly Dictionary<DBID, Game> played = new Dictionary<DBID, Game>();

        /// <summary>The single-player games that can be continued, with the flag each raises while it is in progress.</summary>
        static readonly Dictionary<MatchType, PlayerDataStatusFlags> inProgress = new Dictionary<MatchType, PlayerDataStatusFlags>
        {
            [MatchType.Story] = PlayerDataStatusFlags.StoryGameInProgress, [MatchType.Brawl] = PlayerDataStatusFlags.BrawlGameInProgress,
            [MatchType.Practice] = PlayerDataStatusFlags.PracticeGameInProgress, [MatchType.Puzzle] = PlayerDataStatusFlags.PuzzleGameInProgress,
        };

        /// <summary>A finished game's setup and moves; an unknown id is refused.</summary>
        void replay(Account account, Replay_ClFe replay)
        {
            reliable(account, played.TryGetValue(replay.GameId, out var game)
                ? new Replay_FeCl(replay.Token, replay.GameId, Json.Write(new GameRecord(game.Current, game.History)))
                : new ErrorMessage(replay.Token, "GameNotFound"));
        }

        /// <summary>As the client's handleStartSinglePlayerGameMessage: the saved games give way, the new game's flag and mission are set.</summary>
        static void started(PlayerData data, GameSetup setup)
        {
            if (!inProgress.TryGetValue(setup.MatchType, out var flag))
                return;
            clearInProgress(data, MatchType.None);
            data.SetFlag(flag);
            if (setup.MatchType == MatchType.Story)
                data.InProgressGuid = setup.MissionGuid;
            if (setup.MatchType == MatchType.Puzzle)
                data.InProgressPuzzleGuid = setup.MissionGuid;
        }

        /// <summary>The in-progress games of the match type (None: every one) with their saved game and mission, as clearInProgressGames clears them.</summary>
        static void clearInProgress(PlayerData data, MatchType type)
        {
            foreach (var pair in inProgress.Where(p => type == MatchType.None || p.Key == type))
            {
                data.SetFlag(pair.Value, false);
                if (pair.Key == MatchType.Puzzle)
                    (data.SavedPuzzleState, data.InProgressPuzzleGuid) = (null, GUID.Invalid);
                else
                    (data.SavedGameState, data.SavedGameHistory, data.InProgressGuid) = (null, null, GUID.Invalid);
            }
        }

        /// <summary>A single-player game left before its end is saved on the player data, at its state, for Continue (a puzzle keeps its state alone).</summary>
        static void suspend(Account account, Game game)
        {
            var data = account.Data;
            if (game.Over || !inProgress.TryGetValue(game.Setup.MatchType, out var flag) || !data.GetFlag(flag))
                return;
            var state = game.Current;
            if (game.Setup.MatchType == MatchType.Puzzle)
                data.SavedPuzzleState = state;
            else
                (data.SavedGameState, data.SavedGameHistory) = (state, game.History);
        }

        /// <summary>The saved game of the match type is held again for its player and sent as its record, at the turn where it was left.</summary>
        void resumeGame(Account account, ResumeGameMessage_ClFe resume)
        {
            var data = account.Data;
            var state = resume.MatchType == MatchType.Puzzle ? data.SavedPuzzleState : data.SavedGameState;
            if (state?.MatchType != resume.MatchType || !data.GetFlag(inProgress[resume.MatchType]))
            {
                reliable(account, new ErrorMessage(resume.Token, "GameNotFound"));
                return;
            }
            var game = new Game { Setup = state.GameSetup, History = resume.MatchType == MatchType.Puzzle ? new GameHistory() : data.SavedGameHistory, Started = true, State = state };
            game.Humans.Add(account);
            games[game.Setup.id] = game;
            reliable(account, new ResumeGameMessage_FeCl(resume.Token, game.Setup.id, new GameRecord(state, game.History), 0,
                new GameAuxInfo(state.turn, TimeSpan.Zero, TimeSpan.Zero), new PlayerGameAuxInfo(TimeSpan.Zero, TimeSpan.Zero)));
        }

        /// <summary>Reset Games: the in-progress games, and the gauntlet and arena runs as the client's resetSaveState(true) drops them; echoed.</summary>
        void resetSaveState(Account account, ResetSaveStateMessage reset)
        {
            var data = account.Data;
            clearInProgress(data, reset.MatchType);
            data.SetFlag(PlayerDataStatusFlags.GauntletInProgress | PlayerDataStatusFlags.ArenaInProgress, false);
            (data.GauntletState, data.ArenaState) = (null, null);
            reliable(account, new ResetSaveStateMessage(reset.Token, reset.MatchType));
        }
    }
}
